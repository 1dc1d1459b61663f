/*
 * Opens the connection editor dialog over the owning window whenever the sidebar's rail requests
 * an edit, passing the app view model and selected config, and logs any failure as an error.
 */
using Avalonia.Controls;
using EasyDB.App.ViewModels;
using EasyDB.Core.Model;

namespace EasyDB.App.Views;

public partial class Sidebar : UserControl
{
    private AppViewModel App => (AppViewModel)DataContext!;

    public Sidebar()
    {
        InitializeComponent();
        Rail.EditRequested += async config =>
        {
            var owner = TopLevel.GetTopLevel(this) as Window;
            // The dialog needs a Window owner, so the request is quietly dropped when the sidebar
            // isn't hosted in one.
            if (owner == null) return;
            try { await Dialogs.ConnectionDialog.ShowAsync(owner, App, config); }
            catch (System.Exception ex) { App.Log("Connection editor failed: " + ex.Message, isError: true); }
        };
    }
}
