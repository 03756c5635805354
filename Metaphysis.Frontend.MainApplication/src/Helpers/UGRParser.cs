/*
 * Turns gradient definition text into a list of GradientPresetVisual presets. Serialize flattens
 * the text into one space-separated line, which ParseUGRFromString walks as a state machine. It
 * reads a title up to '{', then a gradient: section whose key=value tags fill a 1024-slot color
 * record, then a closing token that rotates those colors into a MetaphysisColorMap. The scanning
 * helpers share the offset passed by reference, so each read resumes where the last one stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Collections.Generic;
using Metaphysis.Core.Data;

namespace Metaphysis.Frontend.MainApplication.Helpers {
  // Ultra Fractals Gradient Parser
  internal static class UGRParser {
    /// <summary>
    /// Parsed once; later calls get this same list instance.
    /// </summary>
    private static List<GradientPresetVisual> _builtinGradients;

    // Parse from Resources
    public static List<GradientPresetVisual> ParseUGRFromRes() {
      if (_builtinGradients == null) _builtinGradients = ParseUGRFromString(Properties.Resources.builtin_gradients);

      return _builtinGradients;
    }

    // Parse from Path
    public static List<GradientPresetVisual> ParseUGRFromFile(string path) {
      string data = File.ReadAllText(path);
      return ParseUGRFromString(data);
    }

    // Parse from String
    public static List<GradientPresetVisual> ParseUGRFromString(string data) {
      List<GradientPresetVisual> gradients = new List<GradientPresetVisual>();
      string cleanString = Serialize(data);

      int offset = 0;

      bool eof = false;
      // added is set once a title is read, and ingrad inside the gradient: section; both reset
      // when a gradient closes.
      bool added = false;
      bool ingrad = false;
      bool intag = false;
      bool usedcolor = false;
      int count = 0;
      int index = 0;
      int color = 0;

      var crec = InitRec();

      while (!IsEOF(cleanString, offset)) {
        if (!added && !ingrad) {
          // For "blue1 {" the title is "blue1 ", trailing space included, unless a title= tag
          // replaces it.
          string pgtitle = ReadUntilCharOrEof(cleanString, '{', ref offset, out eof);
          if (eof) return gradients;
          crec.Title = pgtitle;
          added = true;
          continue;
        } else if (added && !ingrad) {
          int nextSpace = NextPosition(cleanString, ' ', offset);
          int nextColon = NextPosition(cleanString, ':', offset);

          // A word that ends before the next colon is not a section name and is skipped.
          if (nextSpace < nextColon) {
            ReadUntilCharOrEof(cleanString, ' ', ref offset, out eof);
            continue;
          }

          string ingrad_s = ReadUntilCharOrEof(cleanString, ':', ref offset, out eof);

          // No colon remains, so the read reached the end and parsing stops with the gradients
          // found so far.
          if (eof) {
            ReadUntilCharOrEof(cleanString, '}', ref offset, out eof);
            if (eof) return gradients;
            added = false;
            continue;
          }

          if (ingrad_s.ToLower() == "gradient") {
            ingrad = true;
            continue;
          }
        }

        if (added && (!ingrad)) {
          continue;
        }

        if (ingrad) {
          int nextSpace = NextPosition(cleanString, ' ', offset);
          int nextColon = NextPosition(cleanString, ':', offset);

          // A token ending before the next colon is a key=value tag; one reaching a colon first
          // closes the gradient.
          if (nextSpace < nextColon) {
            string tag = ReadUntilCharOrEof(cleanString, ' ', ref offset, out eof);

            var value = ParseValuePair(tag);

            switch (value.Property) {
              case UGRGradientProperties.Title:
                if (value.Value != "") crec.Title = value.Value;
                break;
              case UGRGradientProperties.Smooth:
                crec.Smooth = value.Value.ToLower() == "yes";
                break;
              case UGRGradientProperties.Index:
                int outx = 0;
                intag = true;
                // A non-numeric index keeps the current one.
                if (!int.TryParse(value.Value, out outx)) outx = index;
                count = Math.Max(index, count);
                index = outx;
                break;
              case UGRGradientProperties.Color:
                int colx = 0;
                usedcolor = true;
                if (!int.TryParse(value.Value, out colx)) colx = color;
                color = colx;
                break;
              case UGRGradientProperties.Rotation:
                int rotx = 0;
                if (!int.TryParse(value.Value, out rotx)) rotx = 0;
                crec.Offset = rotx;
                break;
            }

            // Nothing is stored until an index and a color tag have both been seen and the index
            // is within 0 to 1023; after that, every tag rewrites the current color into the
            // current index. Red is the low byte, green the next and blue the third: 65280 gives
            // pure green.
            if (usedcolor) {
              if (intag && index >= 0 && index < 1024) {
                crec.Colors[index] = Color.FromArgb(255,
                  (byte)Math.Max(0, Math.Min((color & 255), 255)),
                  (byte)Math.Max(0, Math.Min((color & 65280) >> 8, 255)),
                  (byte)Math.Max(0, Math.Min((color & 16711680) >> 16, 255)));
              }
            }
          } else {
            //closing the gradient
            ReadUntilCharOrEof(cleanString, '}', ref offset, out eof);

            MetaphysisColorMap map = new MetaphysisColorMap();
            map.Clear();

            // count becomes the number of slots up to the highest index: if that index is 399,
            // count is 400.
            count = Math.Max(index, count) + 1;

            // only 1024 colors supported by the default handler, UFO offsets as a workaround so the entire gradient can be used, despite the 1024 colors limit
            for (int i = 0; i < Math.Min(1024, count); i++) {
              // Rotation shifts where the map starts, and the double modulo keeps negative offsets
              // in range: with count 400, Offset -10 and i 0, the value -10 becomes 390.
              map.Add(crec.Colors[((i + (int)crec.Offset) % count + count) % count]);
            }

            GradientPresetVisual grad = new GradientPresetVisual(crec.Title, map);
            gradients.Add(grad);

            count = 0;
            ingrad = false;
            added = false;
            crec = InitRec();
          }
        }
      }
      return gradients;
    }

    // UFO Init

    private static UGRRecord InitRec() {
      var crec = new UGRRecord {
        Colors = new Color[1024],
        Offset = 0,
        Smooth = false,
        Title = ""
      };

      for (int i = 0; i < 1024; i++) {
        crec.Colors[i] = Colors.Black;
      }

      return crec;
    }

    //
    // Serializers
    //
    private static bool IsEOF(string data, int offset) {
      return (offset >= data.Length);
    }

    private static string Serialize(string data) {
      // Blank lines are dropped and each kept line is trimmed and followed by one space, so the
      // last token also ends in a space.
      data = data.Replace('\r', ' ').Replace('\t', ' ');
      var lines = data.Split(new char[] { '\n' });

      string cleanString = "";

      foreach (var line in lines) {
        if (line.Trim() == "") continue;

        cleanString += line.Trim() + ' ';
      }

      return cleanString;
    }

    // N-Char-Parse
    private static string ReadUntilCharOrEof(string data, char stop, ref int offset, out bool eof) {
      string result = "";
      bool inQuotes = false;

      for (int i = offset; i < data.Length; i++) {
        char x = data[i];

        // Quote marks are dropped, and a stop char inside quotes is kept: title="My grad" read to
        // a space gives title=My grad.
        if (x == '"') {
          inQuotes = !inQuotes;
          continue;
        }

        if (x != stop) {
          result += x;
          continue;
        }

        if (inQuotes) {
          result += x;
          continue;
        }

        eof = false;
        offset = i + 1;
        return result;
      }

      // If the stop char is not found, offset goes to the end and the collected text is still
      // returned.
      offset = data.Length;
      eof = true;
      return result;
    }

    // next "char" position
    private static int NextPosition(string data, char stop, int offset) {
      for (int i = offset; i < data.Length; i++) {
        char x = data[i];

        if (x == stop) {
          return i;
        }
      }

      // An absent char counts as farthest; if both chars are absent, the positions are equal and
      // neither is less.
      return data.Length;
    }

    private static UGRValuePair ParseValuePair(string data) {
      // Null and tokens without '=' both give Unknown with an empty value.
      if (data == null) return new UGRValuePair { Property = UGRGradientProperties.Unknown, Value = "" };

      if (data.Contains("=")) {
        var record = new UGRValuePair();

        // Keys match case-insensitively; only the text between the first and second '=' becomes
        // the value.
        var split = data.Trim().Split(new char[] { '=' });

        switch (split[0].ToLower()) {
          case "title":
            record.Property = UGRGradientProperties.Title;
            break;
          case "smooth":
            record.Property = UGRGradientProperties.Smooth;
            break;
          case "rotation":
            record.Property = UGRGradientProperties.Rotation;
            break;
          case "index":
            record.Property = UGRGradientProperties.Index;
            break;
          case "color":
            record.Property = UGRGradientProperties.Color;
            break;
          default:
            record.Property = UGRGradientProperties.Unknown;
            break;
        }

        if (split[1].StartsWith("\"") && split[1].EndsWith("\"")) {
          record.Value = split[1].Substring(1, split[1].Length - 2);
        } else {
          record.Value = split[1];
        }

        return record;
      }

      return new UGRValuePair { Property = UGRGradientProperties.Unknown, Value = "" };
    }
  }
}
