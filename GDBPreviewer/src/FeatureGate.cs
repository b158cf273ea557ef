/*
 * Decides whether an optional feature is on by looking its descriptor up in the runtime feature
 * registry. Unknown and non-internal features always count as on. Internal ones use the user
 * override stored in settings if there is one, else the descriptor default, and then every
 * dependency must be on as well. SetEnabled writes the overrides that IsEnabled reads.
 */
using GDBPreviewer.Abstractions;

namespace GdbSchemaParser
{
    internal static class FeatureGate
    {
        public static bool IsEnabled(string featureId)
        {
            PreviewerFeatureDescriptor? descriptor = PreviewerRuntime.Kernel.FeatureRegistry.Find(featureId);
            if (descriptor == null)
            {
                return true;
            }

            if (descriptor.Origin != PreviewerFeatureOrigin.Internal)
            {
                return true;
            }

            bool enabled = AppSettings.Current.ExtensionFeatureEnabledOverrides.TryGetValue(featureId, out var overrideValue)
                ? overrideValue
                : descriptor.DefaultEnabled;
            if (!enabled)
            {
                return false;
            }

            // Dependencies are checked through this same method, so the whole chain counts: if A
            // needs B and B is overridden to false, A is off even when A itself is enabled.
            foreach (string dependency in descriptor.Dependencies)
            {
                if (!IsEnabled(dependency))
                {
                    return false;
                }
            }

            return true;
        }

        public static void SetEnabled(string featureId, bool enabled)
        {
            PreviewerFeatureDescriptor? descriptor = PreviewerRuntime.Kernel.FeatureRegistry.Find(featureId);
            // Only internal features get overrides; calls for unknown or non-internal IDs do
            // nothing, matching IsEnabled, which treats those features as always on.
            if (descriptor == null || descriptor.Origin != PreviewerFeatureOrigin.Internal)
            {
                return;
            }

            AppSettings.Current.ExtensionFeatureEnabledOverrides[featureId] = enabled;
        }
    }
}
