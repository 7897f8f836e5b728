/*
 * Three row classes hold editable settings for a table's columns, foreign keys and check
 * constraints. Each exposes a Signature that joins its editable fields with "|" so that rows can
 * be compared as strings, and OrigName is never part of it. ColRow's Snapshot copies every
 * property, OrigName included, into a new row, so later edits to the live row leave the copy
 * unchanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace MySQLFront;

// === Designer row models with snapshot support ===

internal sealed class ColRow
{
    /// <summary>
    /// No initializer, so OrigName is null until assigned, and renaming a row changes only Name in
    /// the signature.
    /// </summary>
    public string OrigName { get; set; }

    public string Name { get; set; } = "";
    public string Type { get; set; } = "VARCHAR";
    public string Size { get; set; } = "255";
    public string TypeAttributes { get; set; } = ""; // unsigned / zerofill
    public bool Nullable { get; set; } = true;
    public bool PrimaryKey { get; set; }
    public bool AutoIncrement { get; set; }
    public string Default { get; set; } = "";
    /// <summary>
    /// Snapshot copies OriginalDefault, but Signature leaves it out, so changing it alone keeps the
    /// signature the same.
    /// </summary>
    public string OriginalDefault { get; set; } = "";
    public bool DefaultWasQuoted { get; set; }
    public string Comment { get; set; } = "";

    // Generated columns (VIRTUAL/STORED AS (expr))
    public string GenerationExpression { get; set; } = "";
    public string GenerationStorage { get; set; } = ""; // "VIRTUAL" or "STORED"

    // ON UPDATE / DEFAULT-related extras like "DEFAULT_GENERATED ON UPDATE CURRENT_TIMESTAMP"
    public string ExtraClause { get; set; } = "";

    // Per-column charset override
    public string CharacterSet { get; set; } = "";
    public string Collation { get; set; } = "";

    /// <summary>
    /// Booleans print as True or False, so a fresh row gives
    /// "|VARCHAR|255||True|False|False||False||||||".
    /// </summary>
    public string Signature => $"{Name}|{Type}|{Size}|{TypeAttributes}|{Nullable}|{PrimaryKey}|{AutoIncrement}|{Default}|{DefaultWasQuoted}|{Comment}|{GenerationExpression}|{GenerationStorage}|{ExtraClause}|{CharacterSet}|{Collation}";

    public ColRow Snapshot() => new ColRow
    {
        OrigName = OrigName,
        Name = Name, Type = Type, Size = Size, TypeAttributes = TypeAttributes,
        Nullable = Nullable, PrimaryKey = PrimaryKey, AutoIncrement = AutoIncrement,
        Default = Default, Comment = Comment, OriginalDefault = OriginalDefault, DefaultWasQuoted = DefaultWasQuoted,
        GenerationExpression = GenerationExpression, GenerationStorage = GenerationStorage, ExtraClause = ExtraClause,
        CharacterSet = CharacterSet, Collation = Collation,
    };
}

internal sealed class FkRow
{
    public string OrigName { get; set; }

    public string Name { get; set; } = "";
    public string Columns { get; set; } = "";
    public string RefTable { get; set; } = "";
    public string RefColumns { get; set; } = "";
    /// <summary>
    /// Both actions start as RESTRICT, so a new key's signature already ends "RESTRICT|RESTRICT".
    /// </summary>
    public string OnUpdate { get; set; } = "RESTRICT";
    public string OnDelete { get; set; } = "RESTRICT";

    public string Signature => $"{Name}|{Columns}|{RefTable}|{RefColumns}|{OnUpdate}|{OnDelete}";
}

internal sealed class CheckRow
{
    public string OrigName { get; set; }

    public string Name { get; set; } = "";
    public string Expression { get; set; } = "";

    /// <summary>
    /// A check row's signature changes when either its name or its expression is edited.
    /// </summary>
    public string Signature => Name + "|" + Expression;
}
