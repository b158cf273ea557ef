/*
 * Builds the renderer's view: a hash without layer ids, and a style that carries only the enabled
 * layers.
 */
using System.Security.Cryptography;
using System.Text;

namespace GdbSchemaParser;

internal sealed partial class SymbolDefinition
{
    /// <summary>
    /// 指纹刻意不含稳定身份：重排图层会改变绘制顺序，编辑不得复用旧 visual。
    /// </summary>
    internal string RenderFingerprint()
    {
        var canonical = Canonical(includeIdentity: false);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    internal ResolvedSymbolStyle Resolve()
    {
        // Invalid symbols throw here; bindings that point at disabled layers stay in the copied
        // bindings even though those layers are dropped.
        Normalize();
        return new ResolvedSymbolStyle(
            Geometry,
            Layers.Where(layer => layer.Enabled).Select(layer => layer.Resolve()).ToArray(),
            Bindings.Clone());
    }
}
