/*
 * Reports whether a feature name has a locally defined value of each kind: flag, numeric, variant
 * or float.
 */
#region


#endregion

namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    public interface ILocalConfig
    {
        bool IsFlagDefined(string featureName);

        bool IsNumericDefined(string featureName);

        bool IsVariantDefined(string featureName);

        bool IsFloatDefined(string featureName);
    }
}
