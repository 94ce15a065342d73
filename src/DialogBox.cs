/*
 * A WPF window that lists caller-supplied messages in a list box.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CulvertBuilder
{
    public partial class DialogBox : Window
    {
        public DialogBox(IEnumerable messages)
        {
            this.InitializeComponent();
            // The sequence is bound directly, so items appear in the order the caller enumerates
            // them.
            messageList.ItemsSource = messages;
        }

        private void MessageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }
    }

}
