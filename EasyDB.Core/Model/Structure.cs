using System;
using System.Collections.Generic;
using System.Linq;

namespace EasyDB.Core.Model;

/// <summary>인덱스 정보 한 항목.</summary>
public sealed record IndexInfo(
    string Name,
    IReadOnlyList<string> Columns,
    bool Unique,
    bool Primary,
    string Definition);   // 원본 CREATE INDEX 정의

/// <summary>외래키 한 항목.</summary>
public sealed record ForeignKeyInfo(
    string Name,
    string Column,          // 이 테이블의 열
    TableRef RefTable,      // 참조되는 테이블
    string RefColumn);

/// <summary>테이블 메타데이터 (정보 패널용).</summary>
public sealed record TableInfo(TableRef Ref, long? EstimatedRows);

/// <summary>스키마 — 객체 탐색기의 그룹 단위.</summary>
public sealed record SchemaInfo(string Name, IReadOnlyList<TableInfo> Tables);

/// <summary>
/// 행 식별 방법. 그리드 편집에서 UPDATE/DELETE 의 WHERE 절을 만든다.
/// </summary>
public sealed record RowIdentifier(RowIdentifierKind Kind, IReadOnlyList<string> Columns)
{
    public static readonly RowIdentifier None =
        new(RowIdentifierKind.None, Array.Empty<string>());

    // PostgreSQL 시스템 열 ctid.
    public static readonly RowIdentifier Ctid =
        new(RowIdentifierKind.Ctid, new[] { "ctid" });

    // SQLite 시스템 열 rowid.
    public static readonly RowIdentifier RowId =
        new(RowIdentifierKind.RowId, new[] { "rowid" });

    /// <summary>복합 PK 같은 다중 컬럼 PK.</summary>
    public static RowIdentifier PrimaryKey(IReadOnlyList<string> columns) =>
        new(RowIdentifierKind.PrimaryKey, columns);

    /// <summary>
    /// Only None blocks editing, because without an identifier no WHERE clause can pick out a row.
    /// </summary>
    public bool IsEditable => Kind != RowIdentifierKind.None;

    /// <summary>조회 SELECT 에 추가해야 할 시스템 열. PrimaryKey 는 추가하지 않는다.</summary>
    public IReadOnlyList<string> ExtraSelectColumns => Kind switch
    {
        RowIdentifierKind.Ctid   => new[] { "ctid" },
        // SQLite 는 별칭을 붙여 결과 열 이름을 "rowid" 로 고정한다.
        RowIdentifierKind.RowId  => new[] { "rowid AS \"rowid\"" },
        _                        => Array.Empty<string>(),
    };

    /// <summary>
    /// Records compare IReadOnlyList members by reference, so this compares the column names
    /// element by element, ordinally, so that two identifiers built from separate lists with the
    /// same names are equal.
    /// </summary>
    public bool Equals(RowIdentifier? other) =>
        other is not null
        && Kind == other.Kind
        && Columns.SequenceEqual(other.Columns, StringComparer.Ordinal);

    /// <summary>
    /// Must agree with Equals: hashes Kind and each column in order with the same ordinal comparer,
    /// so equal identifiers hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Kind);
        foreach (var column in Columns) hash.Add(column, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}

/// <summary>
/// DB 객체 탐색기의 한 줄.
/// 
/// Kind 는 종류이고, Detail 은 같은 이름의 객체가 겹칠 때 구분자다: Index 는 테이블명,
/// Function/Procedure 는 인자 목록. Ref 는 Call/Edit 으로 여는 대상 참조다.
/// </summary>
public sealed record DbObject(
    ObjectKind Kind,
    string Schema,
    string Name,
    string Detail = "",
    string Ref = "")  // Call/Edit 대상 참조 (위 설명)
{
    /// <summary>
    /// Detail is part of the key so that same-named indexes on different tables, or overloaded
    /// functions with different argument lists, get distinct ids.
    /// </summary>
    public string Id => $"{Kind}/{Schema}/{Name}/{Detail}";

    /// <summary>
    /// Functions and procedures show their argument list, e.g. Name "f" with Detail "int, text"
    /// displays as "f(int, text)".
    /// </summary>
    public string DisplayName => Kind is ObjectKind.Function or ObjectKind.Procedure
        ? $"{Name}({Detail})"
        : Name;
}
