/*
 * Turns a file conflict resolution setting into its localized action label. A value that is not of
 * that enum type falls back to Prompt and shows the always-show-resolution-window text.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Models.Enums;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class FileConflictResolutionTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var fileConflictResolutionType = FileConflictResolutionType.Prompt;

            if (value is FileConflictResolutionType)
            {
                // Parsing the value's own text back into the enum gives the same value it started
                // from.
                fileConflictResolutionType = (FileConflictResolutionType)Enum.Parse(typeof(FileConflictResolutionType), value.ToString());
            }

            switch (fileConflictResolutionType)
            {
                case FileConflictResolutionType.Overwrite:
                    return AppResources.Action_Overwrite;
                case FileConflictResolutionType.Discard:
                    return AppResources.Action_Discard;
                case FileConflictResolutionType.SaveACopy:
                    return AppResources.Action_SaveACopy;
                // Prompt and any value without its own case share this label.
                default:
                    return AppResources.Action_ShowResolutionWindowAlways;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
