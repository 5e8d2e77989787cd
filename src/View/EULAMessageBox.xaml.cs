/*
 * A modal dialog that asks the user to accept or refuse an agreement. ShowRichTextStream builds it
 * from an RTF stream, shows it, and returns Yes or No for the button pressed.
 */
using System;
using System.IO;
using System.Windows;

namespace WELLELIN.View;

public partial class EULAMessageBox
{
    public EULAMessageBox(string title, Stream eulaStream)
    {
         
        InitializeComponent();
        Title = Localization.EULA_DIALOG_TITLE;
        descriptionLabel.Text = Localization.EULA_DIALOG_REQUEST;
        
        eulaTextBox.IsReadOnly = true;
        eulaTextBox.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;

        var doc = new System.Windows.Documents.FlowDocument();
        var range = new System.Windows.Documents.TextRange(doc.ContentStart, doc.ContentEnd);
        // The RTF content replaces the whole range of the empty document. The stream is read from
        // its current position.
        range.Load(eulaStream, DataFormats.Rtf);
        
        eulaTextBox.Document = doc;
        labelAccept.Content = Localization.ACTION_ACCEPT;
        labelRefuse.Content = Localization.ACTION_REFUSE;
    }

    /// <summary>
    /// The plain-text variant stores the text in EulaText before InitializeComponent and hides the
    /// rich text box.
    /// </summary>
    public EULAMessageBox(string title, string eulaText)
    {
        EulaText = eulaText;
        InitializeComponent();
        Title = title;
        
        eulaTextBox.Visibility = Visibility.Hidden;
    }

    public string EulaText { get; set; }

    public MessageBoxResult Result { get; set; }

    public static MessageBoxResult ShowRichTextStream(string title, Stream eulaStream)
    {
        var eulaMb = new EULAMessageBox(title, eulaStream);
        eulaMb.ShowDialog();
        // ShowDialog blocks until Close. If the window closes without either button, Result keeps
        // its default, MessageBoxResult.None.
        return eulaMb.Result;
    }

    protected override void OnInitialized(EventArgs ev)
    {
        try
        {
            // Exceptions thrown during initialization are logged instead of propagated.
            base.OnInitialized(ev);
        }
        catch (Exception ex)
        {
            WELLELIN.Classes.Logging.WriteLine(
                string.Format("EULA MessageBox Window init error:\n{0}", ex)
            );
        }
    }

    private void ButtonAcceptClick(object sender, RoutedEventArgs e)
    {
        // The result is set before closing so that ShowRichTextStream can read it after ShowDialog
        // returns.
        Result = MessageBoxResult.Yes;
        Close();
    }

    private void ButtonRefuseClick(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.No;
        Close();
    }
}
