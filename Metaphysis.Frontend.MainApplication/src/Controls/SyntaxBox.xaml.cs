using Metaphysis.Core;
using Metaphysis.Frontend.MainApplication.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Metaphysis.Frontend.MainApplication.Controls
{
    /// <summary>
    /// Interaction logic for SyntaxBox.xaml
    /// </summary>
    public partial class SyntaxBox : UserControl
    {
        public string CodeContent
        {
            get { return (string)GetValue(CodeContentProperty); }
            set { SetValue(CodeContentProperty, value); }
        }
        public static readonly DependencyProperty CodeContentProperty = DependencyProperty.Register("CodeContent", typeof(String), typeof(SyntaxBox),
                new UIPropertyMetadata(String.Empty, new PropertyChangedCallback(OnContentChanged)));

        /// <summary>
        /// When this flag is set, a CodeContent change came from the user's own edit, so
        /// OnContentChanged must not call SetText. Otherwise SetText would rebuild the document the
        /// user is typing in.
        /// </summary>
        bool _lockCodeContentUpdate; // We cannot use the CodeContentChanging callback method for the SetText() method. The value of the RichTextBox will be changed before the CodeContent has been updated,
                                     // because that is invoked through output binding changes when the changes are committed to the CodeContent DependencyProperty (LostFocus).
                                     // So we only update the CodeContent property, whenever the user has edited the text, and we invoke the SetText() manually whenever the CodeContent has been changed.
        static void OnContentChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if ((sender as SyntaxBox)._lockCodeContentUpdate) return;
            (sender as SyntaxBox).SetText(e.NewValue as string);
        }

        bool _lockEvent;
        SystemStopwatch _stopwatch = new SystemStopwatch();

        public SyntaxBox()
        {
            InitializeComponent();
            // With a fixed page width, the document is laid out at 1000 units whatever the
            // control's width is, so long script lines are not wrapped to the box.
            InputArea.Document.PageWidth = 1000;
            _stopwatch.SetStartingTime();
        }

        void SetText(string text)
        {
            InputArea.Document.Blocks.Clear();
            Paragraph paragraph = new Paragraph();
            paragraph.Inlines.Add(new Run(text));
            InputArea.Document.Blocks.Add(paragraph);
            UpdateColoring();
        }

        string GetText()
        {
            TextRange txtRange = new TextRange(InputArea.Document.ContentStart, InputArea.Document.ContentEnd);
            // The last paragraph's line break is not part of the script.
            string text = txtRange.Text;
            return text.EndsWith("\r\n") ? text.Substring(0, text.Length - 2) : text;
        }

        void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Set the flag before writing CodeContent and clear it after. The property callback
            // runs inside the setter, so the flag must be up for that whole call.
            _lockCodeContentUpdate = true;
            CodeContent = GetText();
            _lockCodeContentUpdate = false;
            UpdateColoring();
        }

        /// <summary>
        /// Adds color coordination to the code editor.
        /// </summary>
        void UpdateColoring()
        {
            if (_lockEvent) // Prevent the event from looping when it is finishing its job
                return;

            // Colouring runs only when more than 3 seconds have passed since the last pass, or
            // since construction. Edits inside that window stay uncoloured until a later text
            // change arrives after it.
            if (_stopwatch.GetElapsedTimeInSeconds() <= 3)
                return;   // just calculates 3 seconds at most 
            if (InputArea.Document == null)
                return;

            TextRange textRange = 
                new TextRange(InputArea.Document.ContentStart, InputArea.Document.ContentEnd);
            // Previous colours are stripped first, so text that is no longer a keyword or comment
            // loses its old brush.
            textRange.ClearAllProperties(); // Removes intricate formatting

            for (TextPointer textPointer = InputArea.Document.ContentStart;
                textPointer.CompareTo(InputArea.Document.ContentEnd) < 0;
                textPointer = textPointer.GetNextContextPosition(LogicalDirection.Forward))
            {
                // A pointer whose backward context is ElementStart and whose parent is a Run sits
                // just inside that run's start. This visits each run once.
                TextPointerContext context = textPointer.GetPointerContext(LogicalDirection.Backward);

                // Check if we're forming a run
                if (context == TextPointerContext.ElementStart && 
                    textPointer.Parent is Run)
                {
                    EnumSyntaxElements((Run)textPointer.Parent);
                    EnumComments((Run)textPointer.Parent);
                }
            }


            // Format words
            FormatAllText(_keyWords, Brushes.Blue, FontWeights.Normal, FontStyles.Normal);
            FormatAllText(_typeNames, Brushes.DarkCyan, FontWeights.Normal, FontStyles.Normal);
            // Ranges are applied in order, so later calls win where they overlap. A keyword inside
            // a comment ends up green.
            FormatAllText(_comments, Brushes.Green, FontWeights.Normal, FontStyles.Normal); // <-- Format comments last, since comments override syntax highlighting

            // The timer restarts only after a full pass. Early returns leave it running, so a
            // skipped call doesn't push the next pass further out.
            _stopwatch.SetStartingTime();
        }

        void FormatAllText(List<HighlightElement> wordList, 
            Brush wordBrush, FontWeight wordWeight, FontStyle wordStyle)
        {
            // ApplyPropertyValue raises TextChanged. With the handler attached, each format would
            // re-enter OnTextChanged, rewrite CodeContent and try to colour again.
            InputArea.TextChanged -= OnTextChanged; // Lock text change event while processing the code        
            for (int i = 0; i < wordList.Count; i++)
            {     
                TextRange textRange = new TextRange(wordList[i].StartPosition, wordList[i].EndPosition);
                textRange.ApplyPropertyValue(TextElement.ForegroundProperty, wordBrush);
                textRange.ApplyPropertyValue(TextElement.FontWeightProperty, wordWeight);
                textRange.ApplyPropertyValue(TextElement.FontStyleProperty, wordStyle);
            }
            // The lists are rebuilt on every pass. Clearing them keeps TextPointers from an older
            // pass from being applied again.
            wordList.Clear();
            InputArea.TextChanged += OnTextChanged; // Release the event lock
        }

        struct HighlightElement
        {
            // The word plus starting and ending position in the document
            public TextPointer StartPosition;
            public TextPointer EndPosition;
            public string Word;
        }

        List<HighlightElement> _typeNames = new List<HighlightElement>();
        List<HighlightElement> _keyWords = new List<HighlightElement>();
        List<HighlightElement> _comments = new List<HighlightElement>();

        void EnumSyntaxElements(Run run)
        {
            // The trailing space ends the last word inside the loop. For example, "int x" becomes
            // "int x ", and at index 3 the space closes "int" (indices 0 to 2).
            string currentRun = run.Text + " ";
            int wordStartIndex = 0;
            int wordEndIndex = 0;
            for (int a = 0; a < currentRun.Length; a++)
            {
                if (Char.IsWhiteSpace(currentRun[a]) | 
                    SyntaxProvider.GetSpecialCharacters.Contains(currentRun[a])) // Find whitespace
                {
                    // A word is closed only when the previous character was part of a word. Runs
                    // of separators, like "  (", yield no empty words.
                    if (a > 0 && !(char.IsWhiteSpace(currentRun[a-1]) | 
                        SyntaxProvider.GetSpecialCharacters.Contains(currentRun[a - 1])))
                    {                  // We have found whitespace:
                        wordEndIndex = a - 1;
                        string word = currentRun.Substring(wordStartIndex, wordEndIndex - wordStartIndex + 1);
                        if (SyntaxProvider.IsKnownKeyWord(word))
                        {                // This is a keyword. Calculate its position in the code window and remember its location
                            HighlightElement element = new HighlightElement();
                            // Forward gravity at the start and Backward at the end keep each range
                            // on the word's own characters as offsets within the run.
                            element.StartPosition = run.ContentStart.GetPositionAtOffset(wordStartIndex, LogicalDirection.Forward);
                            element.EndPosition = run.ContentStart.GetPositionAtOffset(wordEndIndex+1, LogicalDirection.Backward);
                            element.Word = word;
                            _keyWords.Add(element);
                        }
                        else if (SyntaxProvider.IsKnownTypeName(word))
                        {
                            HighlightElement element = new HighlightElement();
                            element.StartPosition = run.ContentStart.GetPositionAtOffset(wordStartIndex, LogicalDirection.Forward);
                            element.EndPosition = run.ContentStart.GetPositionAtOffset(wordEndIndex+1, LogicalDirection.Backward);
                            element.Word = word;
                            _typeNames.Add(element);
                        }
                    }
                    // The next word starts after this separator. For consecutive separators this
                    // just moves forward each time.
                    wordStartIndex = a + 1;    // For next word
                }
            }
            // Process last word - if it's a keyword:
            string finalWord = currentRun.Substring(wordStartIndex, currentRun.Length - wordStartIndex);
            if (SyntaxProvider.IsKnownKeyWord(finalWord))
            {
                HighlightElement element = new HighlightElement();
                element.StartPosition = run.ContentStart.GetPositionAtOffset(wordStartIndex, LogicalDirection.Forward);
                element.EndPosition = run.ContentStart.GetPositionAtOffset(wordEndIndex + 1, LogicalDirection.Backward);
                element.Word = finalWord;
                _keyWords.Add(element);
            }
            else if (SyntaxProvider.IsKnownTypeName(finalWord))
            {
                HighlightElement element = new HighlightElement();
                element.StartPosition = run.ContentStart.GetPositionAtOffset(wordStartIndex, LogicalDirection.Forward);
                element.EndPosition = run.ContentStart.GetPositionAtOffset(wordEndIndex + 1, LogicalDirection.Backward);
                element.Word = finalWord;
                _typeNames.Add(element);
            }
        }

        void EnumComments(Run run)
        {
            string currentRun = run.Text + "*/";
            string matchCharacters = @"*/";
            string singleLineCharacters = SyntaxProvider.SingleLineComment;

            bool detectMatch = false;
            string word = "";
            // pos holds the comment's start offset. It only takes a real value once a comment
            // marker is found.
            int pos = currentRun.Length - 1;

            for (int a = 0; a < currentRun.Length; a++)
            {
                if (detectMatch)
                {       // We have detected a comment - find out where it ends, at a line break or the closing characters:
                    if (a < currentRun.Length)
                    {
                        if (currentRun[a] == '\r' || currentRun[a] == '\n' || currentRun.Substring(a, matchCharacters.Length) == matchCharacters)
                        {       // Comment has ended
                            HighlightElement element = new HighlightElement();
                            element.StartPosition = run.ContentStart.GetPositionAtOffset(pos, LogicalDirection.Forward);
                            // The range ends just before the closing characters at index a. Word
                            // still records them for the element's text.
                            element.EndPosition = run.ContentStart.GetPositionAtOffset(a, LogicalDirection.Backward);
                            element.Word = word + matchCharacters;
                            _comments.Add(element);
                            word = "";        // Reset the counter for next comment.
                            detectMatch = false; // continue the normal routine for the remaining text
                        }
                        else
                            word += currentRun[a]; // Found beginning of comment- hoping it ends later
                    }
                    else
                        word += currentRun[a];
                }
                else
                {       // Check if we've reached the beginning of a comment:
                    if (a + singleLineCharacters.Length < currentRun.Length)
                    {
                        if (currentRun.Substring(a, singleLineCharacters.Length) == singleLineCharacters)
                        {       // Found a comment:
                            detectMatch = true;
                            word = "";        // Reset the counter for next comment.
                            word += singleLineCharacters[0];
                            // The comment range starts at the marker itself, so the marker is
                            // coloured along with the comment body.
                            pos = a;
                        }
                        else
                            word += currentRun[a];
                    }
                    else
                        word += currentRun[a];
                }
            }
        }
    }
}
