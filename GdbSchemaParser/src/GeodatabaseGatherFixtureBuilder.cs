/*
 * Builds a small geodatabase as a test fixture through the native gdbedit writer. It holds a coded
 * string domain, an integer range domain, and an owners table with fields bound to them. It also
 * holds a contacts table and an attachment table, each with one row, and two relationships: an
 * attachment relationship and an ordinary one. The three rows share one GUID value, so both
 * relationships join real rows. Every native call reports failure through one shared error buffer,
 * which Check and Failure turn into InvalidOperationException. The attachment bytes are returned
 * so a caller can compare them with what is read back.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GdbSchemaParser;

internal static class GeodatabaseGatherFixtureBuilder
{
    private const string Dll = "gdbedit.dll";
    /// <summary>
    /// Size of the error buffer passed to every native call. Failure decodes it as UTF-8 up to the
    /// first zero byte.
    /// </summary>
    private const int BufferSize = 4096;
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GdbWrite_Create(byte[] destinationPath, byte[] destinationFormat, byte[] error, int errorSize);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GdbWrite_AddLayerWithSrs(IntPtr dataset, byte[] layerName, int geometryType, byte[] spatialReference, byte[] error, int errorSize);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_AddField(IntPtr layer, byte[] name, int fieldType, int width, byte[] error, int errorSize);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_AddFieldWithDomain(IntPtr layer, byte[] name, int fieldType, int width, byte[] domainName, byte[] error, int errorSize);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_AddCodedStringDomainSimple(IntPtr dataset, byte[] domainName, byte[] description, byte[] code, byte[] label, byte[] error, int errorSize);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_AddRangeIntegerDomainSimple(IntPtr dataset, byte[] domainName, byte[] description, int minimum, int maximum, byte[] error, int errorSize);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_AddFeature(IntPtr layer, byte[]? wkb, int wkbLength, byte[] fields, int fieldsLength, int fieldCount, byte[] error, int errorSize);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_AddFeatureWithBinaryField(IntPtr layer, byte[] fields, int fieldsLength, int fieldCount, int binaryFieldIndex, byte[] binaryData, int binaryDataLength, byte[] error, int errorSize);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_AddRelationshipSimple(IntPtr dataset, byte[] relationshipName, byte[] leftTableName, byte[] rightTableName, byte[] leftFieldName, byte[] rightFieldName, int cardinality, int relationshipType, byte[] relatedTableType, byte[] error, int errorSize);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int GdbWrite_Close(IntPtr dataset, byte[] error, int errorSize);

    internal static byte[] CreateAttachmentFixture(string destinationPath)
    {
        var error = new byte[BufferSize];
        IntPtr dataset = GdbWrite_Create(Utf8(destinationPath), Utf8("gdb"), error, error.Length);
        if (dataset == IntPtr.Zero) throw Failure("create fixture", error);
        // committed becomes true only after the final close succeeds. Until then, the finally
        // block closes the dataset on the way out and ignores that call's return code, so the
        // original exception is the one that propagates.
        var committed = false;
        var payload = Encoding.UTF8.GetBytes("gdbpreviewer-attachment-payload-测试");
        try
        {
            // The domains are created before the fields that name them. KIND later receives the
            // code "primary" and SCORE receives 5, which lies inside the range 0 to 100.
            Check(GdbWrite_AddCodedStringDomainSimple(dataset, Utf8("OwnerKind"), Utf8("owner kind"), Utf8("primary"), Utf8("Primary"), error, error.Length), "create owner domain", error);
            Check(GdbWrite_AddRangeIntegerDomainSimple(dataset, Utf8("ValueRange"), Utf8("valid score"), 0, 100, error, error.Length), "create score range domain", error);
            IntPtr owners = AddTable(dataset, "owners", error);
            AddField(owners, "GLOBALID", 4, 64, error); // globalId
            AddField(owners, "NAME", 4, 128, error);
            Check(GdbWrite_AddFieldWithDomain(owners, Utf8("KIND"), 4, 32, Utf8("OwnerKind"), error, error.Length), "create domain-bound field", error);
            Check(GdbWrite_AddFieldWithDomain(owners, Utf8("SCORE"), 0, 0, Utf8("ValueRange"), error, error.Length), "create range-domain-bound field", error);
            // Values follow field order (GLOBALID, NAME, KIND, SCORE), and the count of 4 passed
            // below must match. A null geometry with length 0 writes a row without a shape.
            byte[] ownerFields = Fields("{A1111111-1111-1111-1111-111111111111}", "owner", "primary", "5");
            Check(GdbWrite_AddFeature(owners, null, 0, ownerFields, ownerFields.Length, 4, error, error.Length), "write owner", error);

            IntPtr contacts = AddTable(dataset, "contacts", error);
            AddField(contacts, "CONTACTID", 4, 64, error); // globalId
            AddField(contacts, "OWNER_GLOBALID", 4, 64, error); // foreignKey
            AddField(contacts, "VALUE", 4, 128, error);
            // OWNER_GLOBALID repeats the owner's GLOBALID, so owners_contacts has a matching pair
            // of rows.
            byte[] contactFields = Fields("{C1111111-1111-1111-1111-111111111111}", "{A1111111-1111-1111-1111-111111111111}", "contact");
            Check(GdbWrite_AddFeature(contacts, null, 0, contactFields, contactFields.Length, 3, error, error.Length), "write contact", error);

            IntPtr attachments = AddTable(dataset, "owners__ATTACH", error);
            AddField(attachments, "REL_GLOBALID", 4, 64, error);
            AddField(attachments, "ATT_NAME", 4, 128, error);
            AddField(attachments, "CONTENT_TYPE", 4, 128, error);
            AddField(attachments, "DATA", 8, 0, error); // blob
            // The null fourth value leaves an empty slot for DATA. Binary field index 3 in the
            // next call points the payload at that slot, which is the fourth field counting from
            // zero.
            byte[] attachmentFields = Fields("{A1111111-1111-1111-1111-111111111111}", "proof.bin", "application/octet-stream", null);
            Check(GdbWrite_AddFeatureWithBinaryField(attachments, attachmentFields, attachmentFields.Length, 4, 3, payload, payload.Length, error, error.Length), "write attachment", error);

            // The attachment relationship joins GLOBALID to REL_GLOBALID and passes "media" as the
            // related table type. The ordinary relationship passes an empty string, which is sent
            // as a lone zero byte.
            Check(GdbWrite_AddRelationshipSimple(dataset, Utf8("owners__ATTACHREL"), Utf8("owners"), Utf8("owners__ATTACH"), Utf8("GLOBALID"), Utf8("REL_GLOBALID"), 1, 0, Utf8("media"), error, error.Length), "create attachment relationship", error);
            Check(GdbWrite_AddRelationshipSimple(dataset, Utf8("owners_contacts"), Utf8("owners"), Utf8("contacts"), Utf8("GLOBALID"), Utf8("OWNER_GLOBALID"), 1, 0, Utf8(""), error, error.Length), "create ordinary relationship", error);

            Check(GdbWrite_Close(dataset, error, error.Length), "close fixture", error);
            committed = true;
            // Zeroing the handle after a successful close stops the finally block from closing it
            // a second time.
            dataset = IntPtr.Zero;
            return payload;
        }
        finally
        {
            if (!committed && dataset != IntPtr.Zero) GdbWrite_Close(dataset, error, error.Length);
        }
    }

    /// <summary>
    /// Creates a layer with no spatial reference, using the same fixed geometry type for all three
    /// tables. A zero handle means the call failed.
    /// </summary>
    private static IntPtr AddTable(IntPtr dataset, string name, byte[] error)
    {
        IntPtr layer = GdbWrite_AddLayerWithSrs(dataset, Utf8(name), 100, null, error, error.Length);
        if (layer == IntPtr.Zero) throw Failure("create table " + name, error);
        return layer;
    }

    private static void AddField(IntPtr table, string name, int type, int width, byte[] error)
        => Check(GdbWrite_AddField(table, Utf8(name), type, width, error, error.Length), "create field " + name, error);

    /// <summary>
    /// Encodes each value as a little-endian Int32 byte length followed by its UTF-8 bytes, and
    /// encodes null as length -1 with no bytes. For example, Fields("ab", null) yields 02 00 00 00,
    /// 61 62, FF FF FF FF, which is ten bytes.
    /// </summary>
    private static byte[] Fields(params string?[] values)
    {
        using var stream = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the writer is disposed, and the array
        // is taken after the flush.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            foreach (string? value in values)
            {
                if (value is null) writer.Write(-1);
                else
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(value);
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
            }
            writer.Flush();
            return stream.ToArray();
        }
    }

    private static void Check(int code, string operation, byte[] error)
    {
        if (code != 0) throw Failure(operation, error);
    }

    private static Exception Failure(string operation, byte[] error)
    {
        // The message ends at the first zero byte, and if the buffer has none, all of it is
        // decoded.
        int length = Array.IndexOf(error, (byte)0);
        return new InvalidOperationException(operation + ": " + Encoding.UTF8.GetString(error, 0, length < 0 ? error.Length : length));
    }

    /// <summary>
    /// Appends one zero byte so the native side receives a terminated C string; for example, "gdb"
    /// becomes four bytes.
    /// </summary>
    private static byte[] Utf8(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        var result = new byte[bytes.Length + 1];
        Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
        return result;
    }
}
