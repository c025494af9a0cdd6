/*
 * Selects a brush for a workflow item: Overdue when its due date has passed while it is still
 * open, and Normal otherwise. Both brushes are settable properties, so whatever is assigned before
 * use is what the binding receives.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class WorkflowOverdueConverter : IValueConverter
    {
        /// <summary>
        /// If left unset, this property is null and that null is what the binding gets.
        /// </summary>
        public Brush Normal { get; set; }
        public Brush Overdue { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is WorkflowViewModel))
                return Normal;
            var approval = value as WorkflowViewModel;
            // DueDate is compared with local time. Past-due workflows in any status other than the
            // two below stay Normal.
            if (approval.DueDate < DateTime.Now)
            {
                if (approval.Status == WorkflowStatus.InProgress ||
                    approval.Status == WorkflowStatus.RequestedChange)
                    return Overdue;
            }
            return Normal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
