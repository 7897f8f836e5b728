/*
 * Carries a navigator tree node's kind, schema and name, plus a Loaded flag that starts false.
 */
using System.Data.Common;
using System.Windows.Forms;
using MySQLFront.Database;

namespace MySQLFront;

/// <summary>Dane węzła drzewa nawigatora (rodzaj, schemat, nazwa, stan wczytania).</summary>
internal sealed class NodeInfo
{
    public NodeKind Kind;
    public string Schema = "";
    public string Name = "";
    public bool Loaded;
    public string FullName => Schema + "." + Name;
}
