/*
 * Gives an older editor one colour and one opacity per symbol layer, whatever the layer's concrete
 * kind. Each getter and setter pattern-matches the layer: shape markers, solid strokes and solid
 * fills use their own Color and Opacity, hatch fills use their foreground, and gradient fills use
 * their stops. Kinds that are not matched read as black with opacity 0, and writes to them change
 * nothing.
 */
namespace GdbSchemaParser;

/// <summary>
/// 兼容新符号层模型的编辑器辅助方法。
/// 这些方法统一把“简化 solid layer”的读写语义映射到新的 layer 类型上，
/// 供旧 UI 在不直接 switch 每种符号层的情况下继续读取/编辑颜色和透明度。
/// </summary>
internal static class SymbolLayerCompatibilityExtensions
{
    /// <summary>
    /// 判断当前符号层是否属于填充语义，用于编辑器在 solid/fill 两类图层之间做兼容映射。
    /// </summary>
    internal static bool IsFillLayer(this SymbolLayerDefinition layer)
    {
        // Shape markers and solid strokes return false, so callers can branch between stroke-like
        // and fill-like editing.
        return layer is SolidFillLayerDefinition or HatchFillLayerDefinition or GradientFillLayerDefinition;
    }

    /// <summary>
    /// 以旧编辑器的“颜色”视角读取符号层的主颜色值，返回 #RRGGBB 格式。
    /// </summary>
    internal static string ColorValue(this SymbolLayerDefinition layer)
    {
        // A gradient reports the colour of its last stop. A gradient with no stops falls through
        // to the default, so it reads as black rather than throwing on Stops[^1].
        return layer switch
        {
            ShapeMarkerLayerDefinition shapeMarker => shapeMarker.Color,
            SolidStrokeLayerDefinition solidStroke => solidStroke.Color,
            SolidFillLayerDefinition solidFill => solidFill.Color,
            HatchFillLayerDefinition hatchFill => hatchFill.ForegroundColor,
            GradientFillLayerDefinition gradientFill when gradientFill.Stops.Count > 0 => gradientFill.Stops[^1].Color,
            _ => "#000000"
        };
    }

    /// <summary>
    /// 把旧编辑器的颜色写回新的符号层模型，并按层类型选择正确的颜色字段。
    /// </summary>
    internal static void SetColor(this SymbolLayerDefinition layer, string value)
    {
        // Each branch returns after its write, so only the first matching kind is touched. Any
        // other layer kind leaves the call as a silent no-op.
        if (layer is ShapeMarkerLayerDefinition shapeMarker)
        {
            shapeMarker.Color = value;
            return;
        }

        if (layer is SolidStrokeLayerDefinition solidStroke)
        {
            solidStroke.Color = value;
            return;
        }

        if (layer is SolidFillLayerDefinition solidFill)
        {
            solidFill.Color = value;
            return;
        }

        if (layer is HatchFillLayerDefinition hatchFill)
        {
            hatchFill.ForegroundColor = value;
            return;
        }

        // Only a gradient hands the write to RemapPrimaryColor instead of assigning a single
        // field.
        if (layer is GradientFillLayerDefinition gradientFill)
        {
            gradientFill.RemapPrimaryColor(value);
        }
    }

    /// <summary>
    /// 读取不同符号层类型对应的透明度值，作为旧编辑器透明度滑杆的统一入口。
    /// </summary>
    internal static double OpacityValue(this SymbolLayerDefinition layer)
    {
        // As with ColorValue, a gradient reports its last stop. Unknown kinds and empty gradients
        // read as 0, which a slider shows as fully transparent.
        return layer switch
        {
            ShapeMarkerLayerDefinition shapeMarker => shapeMarker.Opacity,
            SolidStrokeLayerDefinition solidStroke => solidStroke.Opacity,
            SolidFillLayerDefinition solidFill => solidFill.Opacity,
            HatchFillLayerDefinition hatchFill => hatchFill.ForegroundOpacity,
            GradientFillLayerDefinition gradientFill when gradientFill.Stops.Count > 0 => gradientFill.Stops[^1].Opacity,
            _ => 0
        };
    }

    /// <summary>
    /// 把旧编辑器的透明度统一写回当前层类型支持的透明度字段。
    /// </summary>
    internal static void SetOpacity(this SymbolLayerDefinition layer, double value)
    {
        if (layer is ShapeMarkerLayerDefinition shapeMarker)
        {
            shapeMarker.Opacity = value;
            return;
        }

        if (layer is SolidStrokeLayerDefinition solidStroke)
        {
            solidStroke.Opacity = value;
            return;
        }

        if (layer is SolidFillLayerDefinition solidFill)
        {
            solidFill.Opacity = value;
            return;
        }

        if (layer is HatchFillLayerDefinition hatchFill)
        {
            hatchFill.ForegroundOpacity = value;
            return;
        }

        if (layer is GradientFillLayerDefinition gradientFill)
        {
            // Every stop gets the same opacity, so OpacityValue, which reads the last stop,
            // returns the value just written. On an empty gradient the loop does nothing and the
            // reading stays 0.
            foreach (GradientStopDefinition stop in gradientFill.Stops)
            {
                stop.Opacity = value;
            }
        }
    }
}
