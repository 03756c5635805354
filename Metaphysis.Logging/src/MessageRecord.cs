/*
 * Holds one log record: the sending method, importance, text and creation time, all set through
 * Create. It renders the record as a timestamped header followed by the sender name and text,
 * word-wrapped to a given width with continuation lines indented to the header.
 */
using System;
using System.Reflection;

namespace Metaphysis.Logging
{
  public sealed class MessageRecord
  {
    private MessageSenderInfo _sender;
    private MessageImportance _importance = MessageImportance.Notice;

    private string _text;
    private DateTime _timeStamp = DateTime.MinValue;


    internal static MessageRecord Create(MethodBase    executingMethod,
                                         MessageImportance importance,
                                         string        messageText)
    {

      return new MessageRecord
      {
        _sender     = new MessageSenderInfo(executingMethod),
        _importance = importance,
        _text       = messageText,
        _timeStamp  = DateTime.Now
      };

    }


    public static MessageRecord Example(MessageImportance exampleImportance)
    {
      return MessageRecord.Create(MethodBase.GetCurrentMethod(),
                                  exampleImportance,
                                  "Example - importance: " + exampleImportance.ToString());
    }


    public MessageSenderInfo Sender
    {
      get
      {
        return _sender;
      }
    }


    public MessageImportance Importance
    {
      get
      {
        return _importance;
      }
    }


    public int ImportanceID
    {
      get
      {
        // Gives the bit position of the importance, so Error (4) yields log2 4 = 2 and Notice
        // yields 0.
        return (int)(Math.Log((int)Importance) / Math.Log(2));
      }
    }


    public string Text
    {
      get
      {
        return _text;
      }
    }


    public DateTime TimeStamp
    {
      get
      {
        return _timeStamp;
      }
    }


    public override string ToString()
    {
      return ToString(Int32.MaxValue);
    }

    public string ToString(int maxLineWidth)
    {
      int charCounter = 0;
      string formattedOutput = "";
      string currentBlock = "";
      int lastWhitespaceIndex = -1;

      string header = "[" + _timeStamp.ToString("G") + "] - " + _importance.ToString().ToUpper() + " - ";
      formattedOutput += header;

      int headerWidth = header.Length;
      string message = _sender.FriendlyName + ": " + _text;

      // A header wider than half the line pushes the text to a new line indented eight spaces; a
      // 40-character header stays at width 80 but moves at width 70.
      if (headerWidth > maxLineWidth / 2)
      {
        headerWidth = 8;
        formattedOutput += "\r\n" + new String(' ', 8);
      }

      for (int i = 0; i < message.Length; i++)
      {
        // Carriage returns are neither counted nor kept, so a CRLF pair breaks only once, on the
        // newline.
        if (message[i] != '\r')
        {
          if (message[i] == ' ')
          { lastWhitespaceIndex = charCounter; }

          currentBlock += message[i];
          charCounter++;
        }

        if (headerWidth + charCounter >= maxLineWidth || message[i] == '\n')
        {
          // A space at index 0, or no space in the block, cuts the block where it stands.
          // Otherwise it splits at the last space, which is dropped, and the remainder carries
          // over.
          if (lastWhitespaceIndex <= 0 || lastWhitespaceIndex >= charCounter)
          {
            charCounter = 0;

            formattedOutput += currentBlock + "\r\n" + new String(' ', headerWidth);
            currentBlock = "";
          }
          else
          {
            // For example, block "ab cd" with its space at 2 emits "ab" and carries "cd" with a
            // counter of 2.
            string beforeFold = currentBlock.Substring(0, lastWhitespaceIndex);
            string afterFold = currentBlock.Substring(lastWhitespaceIndex + 1);
            lastWhitespaceIndex = -1;

            charCounter = afterFold.Length;

            formattedOutput += beforeFold + "\r\n" + new String(' ', headerWidth);
            currentBlock = afterFold;
          }
        }
      }

      // The counter is nonzero exactly when the block still holds unwritten text.
      if (charCounter > 0)
      {
        formattedOutput += currentBlock;
      }

      return formattedOutput;
    }
  }
}
