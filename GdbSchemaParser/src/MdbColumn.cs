/*
 * Describes one Access table column: its Jet type code, column number, fixed offset or
 * variable-column index, flag bits, declared size and text encoding. Fixedness and variable-text
 * status are derived from Flags and JetType. A static mapping turns Jet type codes into the OGR
 * type numbers that layer listings report for each field.
 */
namespace GdbSchemaParser;

/// <summary>
/// MDB 列定义（来自 MSysColumns）。
/// Access 的列有两种：<b>Fixed</b>（固定偏移）和 <b>Variable</b>（可变长度）。
/// 读某行时要先看该行的列偏移表再定位。
/// </summary>
internal sealed class MdbColumn
{
    /// <summary>列名（GBK 或 UTF-16 解码）。</summary>
    public string Name = string.Empty;
    /// <summary>Jet 类型（1=Bool/2=Byte/3=Short/4=Long/...）。</summary>
    public int JetType;
    /// <summary>列编号。</summary>
    public int ColNum;
    /// <summary>变长列的序号（从 0 开始）—— 只在 Variable 列里有效；固定列此值给 -1。</summary>
    public int VarIndex;
    /// <summary>固定列在行数据区里的偏移（字节）。</summary>
    public int FixedOffset;
    /// <summary>标志位：bit0 = Fixed/0=Variable。</summary>
    public int Flags;
    /// <summary>列长度（字节，对变长列而言是声明的最大长度）。</summary>
    public int Size;
    /// <summary>
    /// Jet4/Jet3 文本列可用两套编码解释：可变列通常是 UTF-16LE，固定列通常是 Jet/Windows 代码页。
    /// 读取时只按列级编码解码相应字节。
    /// </summary>
    public MdbTextEncodingKind TextEncodingKind;
    
    /// <summary>
    /// Only bit 0 of Flags is tested, so any value with that bit set, such as 0x03, counts as
    /// fixed.
    /// </summary>
    public bool IsFixed => (Flags & 0x01) != 0;
    /// <summary>
    /// Only non-fixed columns of types 9, 10 and 12 qualify. OLE type 11 is excluded even though it
    /// also maps to String.
    /// </summary>
    public bool IsVariableText =>
        !IsFixed && (JetType == 9 || JetType == 10 || JetType == 12);

    /// <summary>将 Jet 类型映射到 OGR 类型。</summary>
    public static int MapJetToOgr(int jetType)
    {
        // OGR 类型枚举：0=Integer, 2=Real, 4=String, 11=DateTime。
        return jetType switch
        {
            1  => 0,     // Bool → Integer
            2  => 0,     // Byte → Integer
            3  => 0,     // Short → Integer
            4  => 0,     // Long → Integer
            5  => 2,     // Currency → Real
            6  => 2,     // Single → Real
            7  => 2,     // Double → Real
            8  => 11,    // DateTime → DateTime
            9  => 4,     // Binary(固定) → String
            10 => 4,     // Text → String
            11 => 4,     // OLE/BLOB → String
            12 => 4,     // Memo/LongText → String
            16 => 4,     // Numeric → String
            _  => 4,     // 未知 → String
        };
    }
}
