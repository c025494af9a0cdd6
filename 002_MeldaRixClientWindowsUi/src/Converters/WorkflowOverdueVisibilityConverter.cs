/*
 * Shows or hides an overdue indicator using the same rule as the overdue brush converter. The
 * indicator is visible only when a workflow's due date has passed and its status is InProgress or
 * RequestedChange.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class WorkflowOverdueVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is WorkflowViewModel))
                return Visibility.Hidden;
            var approval = value as WorkflowViewModel;
            // Due date is checked against local time first; status then decides whether a late
            // workflow still counts as overdue.
            if (approval.DueDate < DateTime.Now)
            {
                if (approval.Status == WorkflowStatus.InProgress ||
                    approval.Status == WorkflowStatus.RequestedChange)
                    return Visibility.Visible;
            }
            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
