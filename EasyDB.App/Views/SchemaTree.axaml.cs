/*
 * Code-behind for the schema side panel that wires toolbar buttons, double-clicks and a
 * right-click row menu to the session view model. Every handler reads the session from DataContext
 * at the moment it runs, so each one does nothing while no SessionViewModel is bound. A
 * right-click on the flat list or the tree stores the clicked table node in a shared field, and
 * the row menu's commands read that field only when invoked, so one flyout acts on whichever row
 * was last right-clicked. Tool entries from both menus go through one helper that checks
 * connection state and logs dialog failures to the session.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using EasyDB.App.ViewModels;
using EasyDB.App.Views.Dialogs;
using EasyDB.Core.Model;
using FluentAvalonia.UI.Controls;

namespace EasyDB.App.Views
{
    public partial class SchemaTree : UserControl
    {
        /// <summary>
        /// Written by ShowRowMenu just before the row menu opens and read by the row commands when
        /// they run. Nothing here clears it, so it keeps the last right-clicked node after the menu
        /// closes.
        /// </summary>
        private TableNode? _menuNode;

        /// <summary>
        /// Evaluated on every access, so handlers follow DataContext changes; null whenever the
        /// context is anything other than a SessionViewModel.
        /// </summary>
        private SessionViewModel? Session => DataContext as SessionViewModel;

        /// <summary>
        /// Built once in the constructor and reused for every row; only the anchor and _menuNode
        /// change between showings.
        /// </summary>
        private readonly FAMenuFlyout _rowMenu = new FAMenuFlyout();

        public SchemaTree()
        {
            InitializeComponent();
            AddMenuButton.Flyout = BuildAddMenu();
            PadButton.Click += (_, _) => Session?.OpenPad();
            SqlButton.Click += (_, _) => Session?.NewQueryTab(null, null);
            BuildRowMenu();

            // ObjectsList holds DbObject items, which open through OpenObjectAsync, while FlatList
            // and Tree hold TableNode items, which open through OpenTable.
            ObjectsList.DoubleTapped += async (_, _) =>
            {
                var session = Session;
                if (session != null && ObjectsList.SelectedItem is DbObject obj)
                {
                    await session.OpenObjectAsync(obj);
                }
            };

            // Tunnel routing lets ShowRowMenu see a press on its way down to the item, ahead of
            // handlers that run while the event bubbles back up. Passing false for
            // handledEventsToo means presses already marked handled are ignored.
            FlatList.AddHandler(PointerPressedEvent, ShowRowMenu, RoutingStrategies.Tunnel, false);
            Tree.AddHandler(PointerPressedEvent, ShowRowMenu, RoutingStrategies.Tunnel, false);

            FlatList.DoubleTapped += (_, _) =>
            {
                var session = Session;
                if (session != null && FlatList.SelectedItem is TableNode node)
                {
                    // The false argument matches the plain Open menu item, while Open in New Tab
                    // passes true.
                    session.OpenTable(node.Ref, false);
                }
            };

            Tree.DoubleTapped += (_, _) =>
            {
                var session = Session;
                if (session != null && Tree.SelectedItem is TableNode node)
                {
                    session.OpenTable(node.Ref, false);
                }
            };

            // Selecting a tree node opens its table as well. The != check skips the call when the
            // selected tab already holds the same table ref, so re-selecting the shown table does
            // not open it again.
            Tree.SelectionChanged += (_, _) =>
            {
                var session = Session;
                if (session != null && Tree.SelectedItem is TableNode node)
                {
                    if (session.SelectedTab?.TableRef != node.Ref)
                    {
                        session.OpenTable(node.Ref, false);
                    }
                }
            };
        }

        /// <summary>
        /// The Add menu's tool entries pass a null table, so those dialogs open without a chosen
        /// table; the ToolAsync guards still apply.
        /// </summary>
        private FAMenuFlyout BuildAddMenu()
        {
            return new FAMenuFlyout
            {
                Items =
                {
                    new FAMenuFlyoutItem { Text = "Create Table…", Command = new AsyncRelayCommand(() => ToolAsync("designer", null)) },
                    new FAMenuFlyoutItem { Text = "Import CSV…", Command = new AsyncRelayCommand(() => ToolAsync("import", null)) },
                    new FAMenuFlyoutItem { Text = "ER Diagram…", Command = new AsyncRelayCommand(() => ToolAsync("er", null)) },
                    new FAMenuFlyoutItem { Text = "New Query Tab", Command = new RelayCommand(() => Session?.NewQueryTab(null, null)) },
                }
            };
        }

        /// <summary>
        /// Each command copies Session and _menuNode into locals when it runs, not when the menu is
        /// built. Items without a node check go straight to ToolAsync or CopyNameAsync, which check
        /// for themselves.
        /// </summary>
        private void BuildRowMenu()
        {
            _rowMenu.Items.Add(new FAMenuFlyoutItem
            {
                Text = "Open",
                Command = new RelayCommand(() =>
                {
                    var session = Session;
                    var node = _menuNode;
                    if (session != null && node != null)
                    {
                        session.OpenTable(node.Ref, false);
                    }
                })
            });
            _rowMenu.Items.Add(new FAMenuFlyoutItem
            {
                Text = "Open in New Tab",
                Command = new RelayCommand(() =>
                {
                    var session = Session;
                    var node = _menuNode;
                    if (session != null && node != null)
                    {
                        session.OpenTable(node.Ref, true);
                    }
                })
            });
            _rowMenu.Items.Add(new FAMenuFlyoutItem
            {
                Text = "Query Table",
                Command = new RelayCommand(() =>
                {
                    var session = Session;
                    var node = _menuNode;
                    if (session != null && node != null)
                    {
                        // PageSql gets an empty column array, three nulls and the numbers 10 and
                        // 0. The generated SQL and the table's name go to the new query tab.
                        session.NewQueryTab(
                            Dialect.PageSql(session.Dialect, node.Ref, Array.Empty<string>(), null, null, null, 10, 0),
                            node.Ref.Name);
                    }
                })
            });
            _rowMenu.Items.Add(new FAMenuFlyoutSeparator());
            _rowMenu.Items.Add(new FAMenuFlyoutItem { Text = "Copy Name", Command = new AsyncRelayCommand(CopyNameAsync) });
            _rowMenu.Items.Add(new FAMenuFlyoutItem
            {
                Text = "Refresh",
                Command = new AsyncRelayCommand(async () =>
                {
                    var session = Session;
                    if (session != null)
                    {
                        // The two refreshes run one after the other, so table pages reload only
                        // once the schema reload has finished.
                        await session.RefreshSchemaAsync();
                        await session.RefreshTablePagesAsync();
                    }
                })
            });
            _rowMenu.Items.Add(new FAMenuFlyoutItem
            {
                Text = "Table Info…",
                Command = new AsyncRelayCommand(async () =>
                {
                    var session = Session;
                    var node = _menuNode;
                    if (session != null && node != null)
                    {
                        await TableActionsDialog.ShowInfoAsync(TopLevel.GetTopLevel(this) as Window, session, node.Ref);
                    }
                })
            });
            _rowMenu.Items.Add(new FAMenuFlyoutItem
            {
                Text = "Export Data…",
                Command = new AsyncRelayCommand(async () =>
                {
                    var session = Session;
                    var node = _menuNode;
                    if (session == null || node == null) return;

                    try
                    {
                        // ExportSql is given no filter and an empty ordering list, and only the
                        // first result of the run is used. First throws on an empty result
                        // sequence; the catch below logs that like any other failure.
                        var sql = Dialect.ExportSql(session.Dialect, node.Ref, null, Array.Empty<(string, bool)>());
                        var result = (await session.RunAsync(sql, null, false, CancellationToken.None)).First();
                        var error = result.Error;
                        if (error != null)
                        {
                            // A query error is logged with its Explanation and the dialog is not
                            // opened.
                            session.Log(error.Explanation, true);
                            return;
                        }
                        await ExportDialog.ShowAsync(TopLevel.GetTopLevel(this) as Window, result, node.Ref, session.Dialect);
                    }
                    catch (Exception ex)
                    {
                        session.Log(ex.Message, true);
                    }
                })
            });
            // These four tools pass the right-clicked node's ref, or null if no row has been
            // right-clicked yet.
            _rowMenu.Items.Add(new FAMenuFlyoutItem { Text = "Table Designer…", Command = new AsyncRelayCommand(() => ToolAsync("designer", _menuNode?.Ref)) });
            _rowMenu.Items.Add(new FAMenuFlyoutItem { Text = "Import CSV…", Command = new AsyncRelayCommand(() => ToolAsync("import", _menuNode?.Ref)) });
            _rowMenu.Items.Add(new FAMenuFlyoutItem { Text = "Transfer Table…", Command = new AsyncRelayCommand(() => ToolAsync("transfer", _menuNode?.Ref)) });
            _rowMenu.Items.Add(new FAMenuFlyoutItem { Text = "Backup…", Command = new AsyncRelayCommand(() => ToolAsync("backup", _menuNode?.Ref)) });
            _rowMenu.Items.Add(new FAMenuFlyoutSeparator());
            _rowMenu.Items.Add(new FAMenuFlyoutItem
            {
                Text = "Truncate Table…",
                Command = new AsyncRelayCommand(async () =>
                {
                    var session = Session;
                    var node = _menuNode;
                    // Views are skipped without any message for truncate, while the drop item
                    // below accepts them; the final bool is what tells ChangeAsync to drop rather
                    // than truncate.
                    if (session != null && node != null && !node.Ref.IsView)
                    {
                        await TableActionsDialog.ChangeAsync(TopLevel.GetTopLevel(this) as Window, session, node.Ref, false);
                    }
                })
            });
            _rowMenu.Items.Add(new FAMenuFlyoutItem
            {
                Text = "Drop Table / View…",
                Command = new AsyncRelayCommand(async () =>
                {
                    var session = Session;
                    var node = _menuNode;
                    if (session != null && node != null)
                    {
                        await TableActionsDialog.ChangeAsync(TopLevel.GetTopLevel(this) as Window, session, node.Ref, true);
                    }
                })
            });
        }

        /// <summary>
        /// Returns without a message when there is no session, when the session is not connected or
        /// has no database, or when the top level is not a Window. Exceptions from the dialog are
        /// written to the session log instead of escaping the command.
        /// </summary>
        private async Task ToolAsync(string tool, TableRef? table)
        {
            var session = Session;
            if (session == null || !session.IsConnected || !session.HasDatabase) return;
            if (TopLevel.GetTopLevel(this) is not Window window) return;

            try
            {
                await DatabaseToolsDialog.ShowAsync(window, session, tool, table);
            }
            catch (Exception ex)
            {
                session.Log(ex.Message, true);
            }
        }

        private async Task CopyNameAsync()
        {
            var session = Session;
            var node = _menuNode;
            if (session == null || node == null) return;
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null) return;

            // The clipboard gets the dialect's qualified name for the table, not the bare
            // Ref.Name.
            await clipboard.SetTextAsync(Dialect.Qualified(session.Dialect, node.Ref));
        }

        private void ShowRowMenu(object? sender, PointerPressedEventArgs e)
        {
            // Only right-button presses go further; other presses pass through untouched, so
            // selection and double-tap keep working.
            if (!e.GetCurrentPoint(this).Properties.IsRightButtonPressed) return;
            var row = RowAt(e.Source);
            if (row == null) return;

            // RowAt only returns controls whose DataContext is a TableNode, so this cast matches
            // what it found.
            _menuNode = (TableNode)row.DataContext!;
            _rowMenu.ShowAt(row, true);
            // Marking the press handled stops it from going further once the menu is shown.
            e.Handled = true;
        }

        /// <summary>
        /// Walks up from the press source, starting with the source itself, and returns the first
        /// control whose DataContext is a TableNode. Because DataContext is inherited, a text
        /// element inside an item matches before the item container does, so the menu is anchored
        /// at that inner control. Returns null when the source is not a Visual or when nothing
        /// above it is bound to a TableNode, such as a press on empty list space.
        /// </summary>
        private static Control? RowAt(object? source)
        {
            if (source is not Visual visual) return null;
            return visual.GetSelfAndVisualAncestors()
                .OfType<Control>()
                .FirstOrDefault(c => c.DataContext is TableNode);
        }
    }
}
