/*
 * Toolbar, mode-strip and tree images. The art is missing: every image is a blank 16x16
 * placeholder, and the window icon a blank icon.
 */
namespace MySQLFront;

internal static class Icons
{
    private static Image Blank() => new Bitmap(16, 16);
    /// <summary>A blank 16x16 icon read from .ico bytes: header, one entry, a 32-bit bitmap.</summary>
    public static Icon AppIcon()
    {
        var ico = new MemoryStream();
        var w = new BinaryWriter(ico);
        w.Write((short)0); w.Write((short)1); w.Write((short)1);
        w.Write((byte)16); w.Write((byte)16); w.Write((short)0); w.Write((short)1); w.Write((short)32);
        w.Write(40 + 16 * 16 * 4 + 16 * 4); w.Write(22);
        w.Write(40); w.Write(16); w.Write(32); w.Write((short)1); w.Write((short)32); w.Write(new byte[24]);
        w.Write(new byte[16 * 16 * 4 + 16 * 4]);
        ico.Position = 0;
        return new Icon(ico);
    }
    public static Image Cancel() => Blank();
    public static Image Clear() => Blank();
    public static Image Connect() => Blank();
    public static Image Copy() => Blank();
    public static Image Cut() => Blank();
    public static Image DatabaseAdd() => Blank();
    public static Image DatabaseDelete() => Blank();
    public static Image Delete() => Blank();
    public static Image Disconnect() => Blank();
    public static Image FieldAdd() => Blank();
    public static Image FieldDelete() => Blank();
    public static Image Find() => Blank();
    public static Image ForeignKeyAdd() => Blank();
    public static Image ForeignKeyDelete() => Blank();
    public static Image FormatSql() => Blank();
    public static Image IndexAdd() => Blank();
    public static Image IndexDelete() => Blank();
    public static Image ModeData() => Blank();
    public static Image ModeObjectIde() => Blank();
    public static Image ModeObjects() => Blank();
    public static Image ModeSqlEditor() => Blank();
    public static Image NavFirst() => Blank();
    public static Image NavLast() => Blank();
    public static Image NavNext() => Blank();
    public static Image NavPrev() => Blank();
    public static Image Open() => Blank();
    public static Image Paste() => Blank();
    public static Image PostObject() => Blank();
    public static Image Properties() => Blank();
    public static Image RecordAdd() => Blank();
    public static Image RecordCancel() => Blank();
    public static Image RecordDelete() => Blank();
    public static Image RecordPost() => Blank();
    public static Image Redo() => Blank();
    public static Image Refresh() => Blank();
    public static Image Replace() => Blank();
    public static Image Run() => Blank();
    public static Image RunSelection() => Blank();
    public static Image Save() => Blank();
    public static Image TableAdd() => Blank();
    public static Image TableDelete() => Blank();
    public static Image TreeDatabase() => Blank();
    public static Image TreeEvent() => Blank();
    public static Image TreeFolder() => Blank();
    public static Image TreeFunction() => Blank();
    public static Image TreeProcedure() => Blank();
    public static Image TreeProcesses() => Blank();
    public static Image TreeRole() => Blank();
    public static Image TreeSequence() => Blank();
    public static Image TreeServer() => Blank();
    public static Image TreeTable() => Blank();
    public static Image TreeTrigger() => Blank();
    public static Image TreeUsers() => Blank();
    public static Image TreeVariables() => Blank();
    public static Image TreeView() => Blank();
    public static Image Undo() => Blank();
}
