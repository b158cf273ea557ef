/*
 * Smoke probes compare the map frame's visuals while live-activated with the visuals restored from
 * saved map settings afterwards, and simulate a click on the activation button.
 */
using System;
using System.Text.Json;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GdbSchemaParser
{
    public sealed partial class LayoutPageControl
    {
        /// <summary>
        /// While live, the content must show at full opacity with no transforms and the selection
        /// adorner hidden.
        /// </summary>
        internal bool MapFrameLiveVisualPassedForSmoke =>
            _mapFrameActive &&
            Math.Abs(LayoutMapContent.Opacity - 1.0) < 0.0001 &&
            LayoutMapFrameElement.RenderTransform == Transform.Identity &&
            LayoutMapContent.RenderTransform == Transform.Identity &&
            SelectionAdorner.Visibility == Visibility.Collapsed;

        internal bool MapFrameRestoredVisualPassedForSmoke
        {
            get
            {
                var map = FindV2Element("map");
                if (map?.Map == null)
                {
                    return false;
                }
                var restoredOpacity = Math.Abs(LayoutMapContent.Opacity - map.Map.ContentOpacity) < 0.0001;
                // A zero stored rotation accepts either the identity transform or a zero-angle
                // rotation; any other rotation must match within 0.0001 degrees.
                var restoredRotation = Math.Abs(map.Map.MapRotationDegrees) < 0.0001
                    ? LayoutMapContent.RenderTransform == Transform.Identity || LayoutMapContent.RenderTransform is RotateTransform { Angle: 0 }
                    : LayoutMapContent.RenderTransform is RotateTransform rotate && Math.Abs(rotate.Angle - map.Map.MapRotationDegrees) < 0.0001;
                return !_mapFrameActive && restoredOpacity && restoredRotation && SelectionAdorner.Visibility == Visibility.Visible;
            }
        }

        internal void RaiseMapFrameActivationButtonForSmoke()
        {
            // Raises the routed Click event directly, so Click handlers run without pointer input.
            BtnActivateMapFrame.RaiseEvent(new(Button.ClickEvent));
        }
    }
}
