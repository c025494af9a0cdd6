/*
 * Holds the text and title of a tray notification plus an optional click action. The two-argument
 * constructor leaves ClickHandler null, and its public setter lets an action be attached later.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Messages 
{
    public class ShowSystemTrayMessage
    {
        public string Message { get; }
        public string Title { get; }
        public Action ClickHandler { get; set; }

        public ShowSystemTrayMessage(string message, string title)
        {
            Message = message;
            Title = title;
        }

        public ShowSystemTrayMessage(string message, string title, Action clickHandler)
        {
            Message = message;
            Title = title;
            ClickHandler = clickHandler;
        }
    }
}
