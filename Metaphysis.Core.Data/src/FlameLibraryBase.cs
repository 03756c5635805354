using System;
using System.IO;
using System.Xml;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using Metaphysis.Logging;

namespace Metaphysis.Core.Data
{
    /// <summary>
    /// Represents a class containing flames - it can be loaded from disk or new instance can be created. If you
    /// want to open Apophysis or Metaphysis files, use <see cref="ApophysisFlameLibrary"/> or <see cref="MetaphysisFlameLibrary"/> class instead. If you
    /// just want to instantiate class from some XML file without specifying a type, use <see cref="FlameLibraryBase.CreateFlameClassFromFile"/>.
    /// </summary>
    public class FlameLibraryBase : System.Windows.DependencyObject
    {
        /// <summary>
        /// The version written in the flame file that is being generated
        /// </summary>
        protected const string _versionTagString = "Metaphysis";

        /// <summary>
        /// How many transformations we've parsed
        /// </summary>
        protected static int _xformCounter = 0;

        private List<MetaphysisFlame> _flames = new List<MetaphysisFlame>();

        private string _documentName = "Untitled Library";

        /// <summary>
        /// Creates a new instance of <see cref="FlameLibraryBase"/> class. To open a flame file, use <see cref="ApophysisFlameLibrary"/> or <see cref="MetaphysisFlameLibrary"/>.
        /// </summary>
        internal FlameLibraryBase()
        {
            // New clears the list through Close and then adds one blank flame, so a library built
            // without a file always holds exactly one flame.
            New();
        }

        /// <summary>
        /// A list of flames contained in library (loaded from a file)
        /// </summary>
        public List<MetaphysisFlame> Flames
        {
            get { return _flames; }
            internal set { _flames = value; }
        }

        /// <summary>
        /// Gets or sets the name of loaded library
        /// </summary>
        public string DocumentName
        {
            get { return _documentName; }
            set { _documentName = value; }
        }

        

        /// <summary>
        /// Resets the library to the default values
        /// </summary>
        public virtual void New()
        {
            Close();
            // The blank flame means an empty library is never returned; Open replaces this list,
            // so the placeholder disappears once a file is loaded.
            Flames.Add(MetaphysisFlame.BlankFlame);
        }

        /// <summary>
        /// Opens a library from file (parameter 'fileName'). This method results in an exception in abstract FlameLibraryBase
        /// </summary>
        /// <param name="fileName"></param>
        /// <exception cref="NotImplementedException"/>
        public virtual void Open(string fileName)
        {
            throw (new NotImplementedException("This action cannot be performed on an abstract library class"));
        }

        /// <summary>
        /// Resets document name and library content
        /// </summary>
        public virtual void Close()
        {
            // This text differs from the field initialiser "Untitled Library", so a library that
            // went through New or Close reports "Untitled Document".
            DocumentName = "Untitled Document";
            Flames = new List<MetaphysisFlame>();
        }

        /// <summary>
        /// Only the document's top-level children are searched, and the name match ignores case; a
        /// "flames" element nested deeper is not found, and null means no Apophysis root.
        /// </summary>
        internal static XmlNode FindApophysisRoot(System.Xml.XmlDocument doc)
        {            
            /* Finding out root element */
            foreach (XmlNode node in doc.ChildNodes)
            {
                if (node.Name.ToLower() == "flames")
                {
                    return node;
                }
  
            }
            return null;
        }

        /// <summary>
        /// Same top-level, case-insensitive search as FindApophysisRoot, but for a "parameters"
        /// root; null means the document is not in Metaphysis form.
        /// </summary>
        internal static XmlNode FindMetaphysisRoot(System.Xml.XmlDocument doc)
        {
            /* Finding out root element */
            foreach (XmlNode node in doc.ChildNodes)
            {
                if (node.Name.ToLower() == "parameters")
                {
                    return node;                    
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces selected characters and reads it into string that it returns
        /// </summary>
        /// <param name="file">File to read</param>
        /// <returns>File content converted to string</returns>
        protected static string ReadFile(string file)
        {
            // The reader works out the file encoding, and the umlaut replacements below then run
            // on decoded text. They keep non-ASCII letters out of the string that WriteFile later
            // narrows to one byte per character.
            StreamReader sr = File.OpenText(file);
            string data = sr.ReadToEnd();
            sr.Close();
            // Each replacement lengthens the text, so one "Ä" becomes the two characters "Ae".
            data = data.Replace("Ä", "Ae");
            data = data.Replace("Ö", "Oe");
            data = data.Replace("Ü", "Ue");
            data = data.Replace("ä", "ae");
            data = data.Replace("ö", "oe");
            data = data.Replace("ü", "ue");
            data = data.Replace("ß", "ss");
            return data;
        }

        /// <summary>
        /// Writes a string into file, overwrites it's content
        /// </summary>
        /// <param name="file">File to write</param>
        /// <param name="data">String to dump into file</param>
        protected static void WriteFile(string file, string data)
        {
            // Null or empty data returns before the file is opened, so the existing file is left
            // as it was rather than being truncated.
            if (string.IsNullOrEmpty(data)) return;
            char[] t = data.ToCharArray();
            byte[] text = new byte[t.Length];

            int i;
            // Every char is cut to its low byte, so only characters up to U+00FF come through
            // unchanged. ReadFile's replacements remove the German letters, but other non-Latin-1
            // characters would be garbled.
            for (i = 0; i < t.Length; i++)
                text[i] = (byte)t[i];

            // FileMode.Create truncates an existing file; the whole new content is written in a
            // single call.
            FileStream fs = File.Open(file, FileMode.Create);
            fs.Write(text, 0, text.Length);
            fs.Close();
        }

        /// <summary>
        /// Parses two <see cref="Double"/> values from string and writes the output into three parameters
        /// </summary>
        /// <param name="v">String from which we want to parse two double object</param>
        /// <param name="vx">X position vector will get to this parameter</param>
        /// <param name="vy">Y position vector will get to this parameter</param>
        protected static void ParseDoubleVector2(string v, out double vx, out double vy)
        {
            // The outputs are zeroed on every early return, so callers always get 0,0 when the
            // input is missing or malformed.
            if (string.IsNullOrEmpty(v))
            {
                vx = 0.0;
                vy = 0.0;
                return;
            }               

            string[] s = v.Split(' ');
            if (s == null)
            {
                vx = 0.0;
                vy = 0.0;
                return;
            }
            // The string is split on single spaces only, so "1  2" yields three parts (one empty)
            // and is rejected as malformed, giving 0,0.
            if (s.Length != 2)
            {
                vx = 0.0;
                vy = 0.0;
                return;
            }
            else
            {
                vx = 0.0;
                vy = 0.0;
                // If parsing fails, the outputs keep their zero presets; vx may already hold its
                // parsed value when vy fails.
                try{
                    ParseDoubleScalar(s[0], out vx);
                    ParseDoubleScalar(s[1], out vy);
                }
                catch(Exception)
                { }
            }            
        }

        /// <summary>
        /// Parses 255 values scale <see cref="Byte"/> values from string and writes the output into three parameters, in range 0 - 1
        /// </summary>
        /// <param name="v">String from which we want to parse three byte object</param>
        /// <param name="vx">X vector will get to this parameter</param>
        /// <param name="vy">Y vector will get to this parameter</param>
        /// <param name="vz">Z vector will get to this parameter</param>
        protected static void ParseByteVector3(string v, out byte vx, out byte vy, out byte vz)
        {
            if (string.IsNullOrEmpty(v))
            {
                vx = 0;
                vy = 0;
                vz = 0;
                return;
            }

            string[] s = v.Split(' ');
            if (s == null)
            {
                vx = 0;
                vy = 0;
                vz = 0;
                return;
            }
            // Exactly three space-separated values are required; any other count gives black
            // (0,0,0).
            if (s.Length != 3)
            {
                vx = 0;
                vy = 0;
                vz = 0;
                return;
            }
            else
            {
                vx = 0;
                vy = 0;
                vz = 0;
                try{
                   double x, y, z;
                   ParseDoubleScalar(s[0], out x);
                   ParseDoubleScalar(s[1], out y);
                   ParseDoubleScalar(s[2], out z);
                
                   // Scales 0..1 to 0..255 with rounding, so 0.5 becomes 128. Values outside 0..1
                   // are cast without clamping, so the result is not reliably limited to the byte
                   // range.
                   vx = (byte)Math.Round(255 * x);
                   vy = (byte)Math.Round(255 * y);
                   vz = (byte)Math.Round(255 * z);                
                }
                catch(Exception){ } //Silently skip invalid values
            }
        }

        /// <summary>
        /// Parses <see cref="Double"/> value from string and writes it into parameter
        /// </summary>
        /// <param name="v">String to parse</param>
        /// <param name="v0">Parameter to get result</param>
        protected static void ParseDoubleScalar(string v, out double v0)
        {
            // NaN from the locale-aware parser is mapped to 0, so callers never see NaN from this
            // method.
            double res = Helpers.LocaleStringToDouble(v);
            if (!Double.IsNaN(res))
            {
                v0 = res;
            }
            else v0 = 0;
        }

        /// <summary>
        /// Checks flame for potentially unwanted values (sizes etc.) and prints warnings in logger, <see cref="MetaphysisLog"/>
        /// </summary>
        /// <param name="flame">Instance of <see cref="MetaphysisFlame"/> to check</param>
        protected static void CheckFlame(MetaphysisFlame flame)
        {
            if (flame == null) return;
            // The prefix is built from the name even when it is empty, so the warnings below then
            // begin with ": ".
            string prefix = flame.Name;

            MetaphysisLog.Log(prefix + ": Sanity check started...");

            MetaphysisLog.WarnIf(string.IsNullOrEmpty(flame.Name), prefix + ": The \"name\" property is empty.");
            MetaphysisLog.WarnIf((flame.Oversample < 1) || (flame.Oversample > 10), prefix + ": The \"oversample\" property contains strange data: " + flame.Oversample.ToString());
            MetaphysisLog.WarnIf((flame.Quality < 1.0) || (flame.Quality > 100000.0), prefix + ": The \"quality\" property contains strange data: " + Helpers.LocaleDoubleToString(flame.Quality));
            // The Apophysis parser always adds one layer before reading attributes, so this
            // warning only fires for flames built some other way.
            MetaphysisLog.WarnIf(flame.Layers.Count == 0, prefix + ": The flame does not contain any layers");
            MetaphysisLog.WarnIf((flame.Size.X < 1.0) || (flame.Size.X > 10000.0) || (flame.Size.Y < 1.0) || (flame.Size.Y > 10000.0), prefix + ": The \"size\" property contains strange data: " + Helpers.LocaleDoubleToString(flame.Size.X) + "x" + Helpers.LocaleDoubleToString(flame.Size.Y));

            foreach (MetaphysisLayer layer in flame.Layers)
            {
                CheckLayer(layer);
            }
        }

        /// <summary>
        /// Checks layer for potentially unwanted values (sizes etc.) and prints warnings in logger, <see cref="MetaphysisLog"/>
        /// </summary>
        /// <param name="layer">Instance of <see cref="MetaphysisLayer"/> to check</param>
        protected static void CheckLayer(MetaphysisLayer layer)
        {
            if (layer == null) return;
            // Assumes every layer has a Flame; a layer without one would throw here instead of
            // being skipped.
            string prefix = layer.Flame.Name + "\\" + layer.Name;
            MetaphysisLog.Log(prefix + ": Sanity check started...");

            MetaphysisLog.WarnIf((string.IsNullOrEmpty(layer.Name)), prefix + ": The \"layername\" property is empty");
            MetaphysisLog.WarnIf((layer.Brightness <= 0.0) || (layer.Brightness > 1000.0), prefix + ": The \"brightness\" property contains strange data: " + Helpers.LocaleDoubleToString(layer.Brightness));
            MetaphysisLog.WarnIf((layer.Filter <= 0.0) || (layer.Filter > 10.0), prefix + ": The \"filter\" property contains strange data: " + Helpers.LocaleDoubleToString(layer.Filter));
            MetaphysisLog.WarnIf((layer.Gamma <= 0.0) || (layer.Gamma > 10.0), prefix + ": The \"gamma\" property contains strange data: " + Helpers.LocaleDoubleToString(layer.Gamma));
            MetaphysisLog.WarnIf((layer.GammaTreshold <= 0.0) || (layer.GammaTreshold > 10.0), prefix + ": The \"gamma_treshold\" property contains strange data: " + Helpers.LocaleDoubleToString(layer.GammaTreshold));
            MetaphysisLog.WarnIf((layer.Rotate < -10000.0) || (layer.Rotate > 10000.0), prefix + ": The \"rotate\" property contains strange data: " + Helpers.LocaleDoubleToString(layer.Rotate));
            MetaphysisLog.WarnIf((layer.Center.X < -10000.0) || (layer.Center.X > 10000.0), prefix + ": The \"h_center\" property contains strange data: " + Helpers.LocaleDoubleToString(layer.Center.X));
            MetaphysisLog.WarnIf((layer.Center.Y < -10000.0) || (layer.Center.Y > 10000.0), prefix + ": The \"v_center\" property contains strange data: " + Helpers.LocaleDoubleToString(layer.Center.Y));
            MetaphysisLog.WarnIf((layer.Scale <= 0.0) || (layer.Scale > 1000.0), prefix + ": The \"scale\" property contains strange data: " + Helpers.LocaleDoubleToString(layer.Scale));
            MetaphysisLog.WarnIf(layer.Transforms.Count == 0, prefix + ": The layer does not contain any transforms");
            MetaphysisLog.WarnIf((layer.Vibrancy < 0.0) || (layer.Vibrancy > 1.0), prefix + ": The \"vibrancy\" property contains strange data: " + Helpers.LocaleDoubleToString(layer.Vibrancy));
            MetaphysisLog.WarnIf((layer.Zoom < -100.0) || (layer.Zoom > 100.0), prefix + ": The \"zoom\" property contains strange data: " + Helpers.LocaleDoubleToString(layer.Zoom));
            // A full palette has at least 256 entries; fewer only gives a warning, and the load
            // continues.
            MetaphysisLog.WarnIf((layer.ColorMap.Count < 256), prefix + ": The palette looks strange - only " + layer.ColorMap.Count + " colors in it");

            if (layer.ComposeData != null)
            {
                MetaphysisLog.WarnIf((layer.ComposeData.Opacity < 0.0) || (layer.ComposeData.Opacity > 1.0), "The \"layeropacity\" property contains strange data: " + Helpers.LocaleDoubleToString(layer.ComposeData.Opacity));
            }

            foreach (TransformObject transform in layer.Transforms)
            {
                CheckTransform(transform);
            }
            // The final transform is checked separately because it is not in Transforms;
            // CheckTransform returns early when it is null.
            CheckTransform(layer.FinalTransform);
        }

        /// <summary>
        /// Checks transform for potentially unwanted values (sizes etc.) and prints warnings in logger, <see cref="MetaphysisLog"/>
        /// </summary>
        /// <param name="transform">Instance of <see cref="TransformObject"/> to check</param>
        protected static void CheckTransform(TransformObject transform)
        {
            if (transform == null) return;
            // A transform missing from its parent's Transforms list gets an IndexOf result of -1,
            // which is how the final transform is labelled.
            int xformIndex = transform._parentLayer.Transforms.IndexOf(transform);
            bool isFinal = (xformIndex < 0) || (xformIndex >= transform._parentLayer.Transforms.Count);
            string xformSuffix = transform._parentLayer.Flame.Name + "\\" + transform._parentLayer.Name + "\\" + (isFinal ? "Final transform" : "Transform " + xformIndex);
            MetaphysisLog.Log(xformSuffix + ": Sanity check started...");

            // These checks only log and never change the values, so out-of-range data is still
            // loaded as it is.
            MetaphysisLog.WarnIf((transform.Color < 0.0) || (transform.Color > 1.0), xformSuffix + ": The \"color\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.Color));
            MetaphysisLog.WarnIf((transform.Symmetry < -1.0) || (transform.Symmetry > 1.0), xformSuffix + ": The \"symmetry\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.Symmetry));
            MetaphysisLog.WarnIf((transform.Opacity < 0.0) || (transform.Opacity > 1.0), xformSuffix + ": The \"opacity\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.Opacity));
            MetaphysisLog.WarnIf((transform.Weight < 0.0) || (transform.Weight > 1000.0), xformSuffix + ": The \"weight\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.Weight));

            MetaphysisLog.WarnIf((transform.Transform.A < -1000.0) || (transform.Transform.A > 1000.0), xformSuffix + ": The \"a\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.Transform.A));
            MetaphysisLog.WarnIf((transform.Transform.B < -1000.0) || (transform.Transform.B > 1000.0), xformSuffix + ": The \"b\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.Transform.B));
            MetaphysisLog.WarnIf((transform.Transform.C < -1000.0) || (transform.Transform.C > 1000.0), xformSuffix + ": The \"c\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.Transform.C));
            MetaphysisLog.WarnIf((transform.Transform.D < -1000.0) || (transform.Transform.D > 1000.0), xformSuffix + ": The \"d\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.Transform.D));
            MetaphysisLog.WarnIf((transform.Transform.E < -1000.0) || (transform.Transform.E > 1000.0), xformSuffix + ": The \"e\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.Transform.E));
            MetaphysisLog.WarnIf((transform.Transform.F < -1000.0) || (transform.Transform.F > 1000.0), xformSuffix + ": The \"f\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.Transform.F));

            MetaphysisLog.WarnIf((transform.PostTransform.A < -1000.0) || (transform.PostTransform.A > 1000.0), xformSuffix + ": The \"pa\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.PostTransform.A));
            MetaphysisLog.WarnIf((transform.PostTransform.B < -1000.0) || (transform.PostTransform.B > 1000.0), xformSuffix + ": The \"pb\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.PostTransform.B));
            MetaphysisLog.WarnIf((transform.PostTransform.C < -1000.0) || (transform.PostTransform.C > 1000.0), xformSuffix + ": The \"pc\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.PostTransform.C));
            MetaphysisLog.WarnIf((transform.PostTransform.D < -1000.0) || (transform.PostTransform.D > 1000.0), xformSuffix + ": The \"pd\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.PostTransform.D));
            MetaphysisLog.WarnIf((transform.PostTransform.E < -1000.0) || (transform.PostTransform.E > 1000.0), xformSuffix + ": The \"pe\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.PostTransform.E));
            MetaphysisLog.WarnIf((transform.PostTransform.F < -1000.0) || (transform.PostTransform.F > 1000.0), xformSuffix + ": The \"pf\" property contains strange data: " + Helpers.LocaleDoubleToString(transform.PostTransform.F));
        }

        /// <summary>
        /// Creates an instance of <see cref="FlameLibraryBase"/> according to specified file. Recognizes Apophysis and Metaphysis xml data in it as well
        /// as checks for flame file ending.
        /// </summary>
        /// <param name="fileName">The full path to flame file</param>
        /// <returns>Corresponding instance of <see cref="FlameLibraryBase"/> containing flames loaded from this file</returns>
        public static FlameLibraryBase CreateFlameClassFromFile(string fileName)
        {
            // The extension is compared without its dot and without regard to case, so "X.FLAM3"
            // takes the "flam3" branch.
            FileInfo fi = new FileInfo(fileName);
            string extension = fi.Extension.ToLower();
            if (extension.StartsWith(".")) extension = extension.Substring(1);
            // The file is read and parsed here only to detect its type; the chosen library class
            // then reads and parses it again in its constructor.
            string content = ReadFile(fileName);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            FlameLibraryBase library = null;

            try
            {
                // Malformed XML gives null instead of an exception, so callers must treat null as
                // "could not load".
                doc.LoadXml(content);
            }
            catch(Exception)
            {
                return null;
            }

            // A known extension only picks which root element is looked for; if that root is
            // missing the result is null, even when the other format's root is present.
            switch (extension.ToLower()) 
            {
                case "metaphysis":
                    {
                        MetaphysisLog.Log(MessageImportance.Low, "Loading \"" + fileName + "\" as metaphysis flame (because of its ending)");
                        XmlNode root = FlameLibraryBase.FindMetaphysisRoot(doc);
                        if (root == null)
                        {
                            MetaphysisLog.Log(MessageImportance.High, "Root node not found - is it a Metaphysis flame?");
                            return null;
                        }
                        MetaphysisLog.Log(MessageImportance.Low, "Root node found - parsing...");
                        library = new MetaphysisFlameLibrary(fileName);                        
                    }break;
                case "flame":
                case "flam3":
                case "flam4":
                    {
                        MetaphysisLog.Log(MessageImportance.Low, "Loading \"" + fileName + "\" as Apophysis flame (because of its ending)");
                        XmlNode root = FlameLibraryBase.FindApophysisRoot(doc);
                        if (root == null)
                        {
                            MetaphysisLog.Log(MessageImportance.High, "Root node not found - is it an Apophysis flame?");
                            return null;
                        }
                        MetaphysisLog.Log(MessageImportance.Low, "Root node found - parsing...");
                        library = new ApophysisFlameLibrary(fileName);
                    }break;
                // With an unknown extension the Apophysis root is tried first, so a file
                // containing both roots at top level loads as Apophysis.
                default:
                    {
                        if (FlameLibraryBase.FindApophysisRoot(doc) != null)
                        {
                            MetaphysisLog.Log(MessageImportance.Medium, "The file \"" + fileName + "\" was identified as an Apophysis flame but it has unusual ending. Proceeding with parsing...");
                            library = new ApophysisFlameLibrary(fileName);
                        }
                        else if (FlameLibraryBase.FindMetaphysisRoot(doc) != null)
                        {
                            MetaphysisLog.Log(MessageImportance.Medium, "The file \"" + fileName + "\" was identified as a Metaphysis flame but it has unusual ending. Proceeding with parsing...");
                            library = new MetaphysisFlameLibrary(fileName);
                        }
                        else
                        {
                            MetaphysisLog.Log(MessageImportance.High, "Could not identify the type of \"" + fileName + "\". Is it a valid flame file?");
                            return null;
                        }
                    }break;
            }
            return library;
        }
    }

    /// <summary>
    /// Represents the Apophysis flame file - it gets parsed from there or new one is created
    /// </summary>
    public sealed class ApophysisFlameLibrary : FlameLibraryBase
    {
        /// <summary>
        /// Creates a new instance
        /// </summary>
        public ApophysisFlameLibrary()
        {
            // The base constructor has already run New, so this call runs it again and still
            // leaves exactly one blank flame.
            New();
        }

        /// <summary>
        /// Creates a new instance and loads the flames from <paramref name="fileName"/>
        /// </summary>
        /// <param name="fileName"></param>
        public ApophysisFlameLibrary(string fileName)
        {
            Open(fileName);
        }

        /// <summary>
        /// Loads flames from specified file
        /// </summary>
        /// <param name="fileName">The file to get the content from</param>
        public override void Open(string fileName)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // Unlike CreateFlameClassFromFile, XML errors here are not caught and reach the
            // caller.
            doc.LoadXml(ReadFile(fileName));
            FlameLibraryBase lib = ParseLibrary(doc);
            DocumentName = lib.DocumentName;
            // The parsed list replaces the current flames entirely instead of adding to them.
            Flames = lib.Flames;
            FileInfo fi;
            foreach (MetaphysisFlame flame in Flames)
            {                
                fi = new FileInfo(fileName);
                // Each flame's render target is a .bmp named after the flame, placed next to the
                // source file. Flames with the same name share a path.
                flame.DesiredTarget = fi.DirectoryName + "\\" + flame.Name + ".bmp";
            }
        }

        /// <summary>
        /// Adds the <paramref name="flame"/> to specified Apophysis library (<paramref name="fileName"/>)
        /// </summary> 
        /// <param name="fileName">Library to add flame to</param>
        /// <param name="flame">The flame to add</param>
        public static void Save(string fileName, MetaphysisFlame flame)
        {            
            // Save appends by reading the whole library back in and rewriting it; a missing file
            // starts an empty library, and one that cannot be parsed lets the exception escape.
            FlameLibraryBase lib = new ApophysisFlameLibrary();
            if (File.Exists(fileName)) lib.Open(fileName); else lib.Close();
            String data = "<flames name=\"" + Helpers.CleanString(lib.DocumentName) + "\">\n";
            foreach (MetaphysisFlame m in lib.Flames)
                data += m.ToXML(true);
            data += flame.ToXML(true);
            data += "</flames>";
            // Line endings are normalised to CRLF after the XML is assembled; any "\r\n" already
            // produced by ToXML would become "\r\r\n".
            data = data.Replace("\n", "\r\n");
            WriteFile(fileName, data);
        }

        internal static FlameLibraryBase ParseLibrary(System.Xml.XmlDocument doc)
        {
            FlameLibraryBase lib = new FlameLibraryBase();
            XmlNode firstNode = FindApophysisRoot(doc);
            // With no root, the library from the base constructor is returned, holding one blank
            // flame rather than none.
            if (firstNode == null) return lib;

            /* If we've got here, the root node & flame child nodes exist, moving on... */
            lib.Flames = new List<MetaphysisFlame>();
            foreach (XmlAttribute attribute in firstNode.Attributes)
            {
                // If "name" appears more than once, the last one wins; with no name the library
                // keeps the default from New.
                if (attribute.Name.ToLower() == "name") lib.DocumentName = attribute.Value;
            }

            MetaphysisFlame f;
            foreach (XmlNode node in firstNode.ChildNodes)
            {
                if (node.Name.ToLower() == "flame")
                {
                    f = ParseFlame(node);
                    // Only ParseFlame's own null return is filtered here; flames that fail other
                    // checks come back as blank MetaphysisFlame objects and are still added.
                    if (f != null)
                        lib.Flames.Add(f);
                }
            }

            return lib;
        }
        
        internal static MetaphysisFlame ParseFlame(XmlNode node)
        {
            if (node == null) return null;

            bool invalidSize = false;

            MetaphysisFlame flame = new MetaphysisFlame();
            // IsInitializing is set for the whole attribute and child parse and cleared only on
            // the normal path; the early returns hand back a fresh flame instead of this one.
            flame.IsInitializing = true;            
            MetaphysisLayer layer = new MetaphysisLayer(flame);
            layer.Name = "Default layer";
            // Apophysis has no layers, so every view attribute below is stored on this single
            // default layer instead of on the flame.
            flame.AddLayer(layer);

            double v;
            
            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name.ToLower())
                {
                    case "name":
                        // An empty name keeps whatever name MetaphysisFlame gives by default.
                        if (string.IsNullOrEmpty(attribute.Value))
                        {
                            MetaphysisLog.Log(MessageImportance.Medium, "Empty name attribute. Assigning default value");                            
                        }
                        else
                        {
                            flame.Name = attribute.Value;
                        }
                        break;
                    case "author":
                        flame.Author = attribute.Value;
                        break;
                    case "description":
                        flame.Description = attribute.Value;
                        break;
                    case "version":
                        if(attribute.Value.ToLower() != _versionTagString.ToLower())
                            MetaphysisLog.Log(MessageImportance.Medium, "Flame generated by different version or program (\"" + attribute.Value + "\")");
                        break;
                    case "size":
                        double x, y;
                        ParseDoubleVector2(attribute.Value, out x, out y);
                        // Zero comes from both a malformed and an explicit zero size, and either
                        // aborts the whole flame through invalidSize.
                        if ((x <= 0.0) || (y <= 0.0))
                        {
                            MetaphysisLog.Log(MessageImportance.High, "Invalid size attribute: \"" + attribute.Value + "\"");
                            invalidSize = true;
                            break;                            
                        }
                        flame.Size = new System.Windows.Point(x, y);
                        break;
                    case "center":
                        double cx, cy;
                        ParseDoubleVector2(attribute.Value, out cx, out cy);
                        layer.Center = new System.Windows.Point(cx, cy);
                        break;
                    case "scale":
                        ParseDoubleScalar(attribute.Value, out v);
                        layer.Scale = v;
                        break;
                    case "rotate":
                        ParseDoubleScalar(attribute.Value, out v);
                        layer.Rotate = v;
                        break;
                    case "oversample":
                        // Int32.Parse throws on a malformed or decimal value; that is not caught
                        // here and escapes the whole library load.
                        flame.Oversample = Int32.Parse(attribute.Value);
                        break;
                    case "filter":
                        ParseDoubleScalar(attribute.Value, out v);
                        layer.Filter = v;
                        break;
                    case "quality":
                        // Quality must be a whole number in the file; a value such as "50.5"
                        // throws instead of being rounded.
                        flame.Quality = Int32.Parse(attribute.Value);
                        break;
                    case "background":
                        byte rr, gg, bb;
                        ParseByteVector3(attribute.Value, out rr, out gg, out bb);
                        layer.Background = System.Windows.Media.Color.FromRgb(rr, gg, bb);
                        break;
                    case "brightness":
                        ParseDoubleScalar(attribute.Value, out v);
                        layer.Brightness = v;
                        break;
                    case "gamma":
                        ParseDoubleScalar(attribute.Value, out v);
                        layer.Gamma = v;
                        break;
                    case "gamma_treshold":
                    case "gamma_threshold":
                        ParseDoubleScalar(attribute.Value, out v);
                        layer.GammaTreshold = v;
                        break;
                    case "vibrancy":
                        ParseDoubleScalar(attribute.Value, out v);
                        layer.Vibrancy = v;
                        break;
                    case "zoom":
                        ParseDoubleScalar(attribute.Value, out v);
                        layer.Zoom = v;
                        break;
                }
                // Checked after every attribute, so a bad size throws away the flame being built
                // and returns a blank one straight away.
                if (invalidSize)
                {
                    return new MetaphysisFlame();                    
                }
            }

            // The counter is read by ParseTransform for log labels: normal xforms are numbered
            // from 1, and -1 marks the final transform.
            _xformCounter = 1;

            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.Name.ToLower() == "xform")
                {
                    TransformObject t = ParseTransform(childNode, layer);
                    if (t != null) layer.Transforms.Add(t);
                    // This increment is cancelled by the reset to 0 at the end of the loop, so
                    // every xform after the first is labelled 0.
                    _xformCounter++;
                }
                else if (childNode.Name.ToLower() == "finalxform")
                {
                    _xformCounter = -1;
                    TransformObject t = ParseTransform(childNode, layer);
                    if (t != null) layer.FinalTransform = t;
                    // The final transform is enabled when any of the three differs from its
                    // default. It is still parsed and stored when disabled, and FinalTransform
                    // must not be null here, or this line throws.
                    layer.EnableFinalTransform = (!layer.FinalTransform.Transform.IsIdentity) || (!layer.FinalTransform.PostTransform.IsIdentity) || (!layer.FinalTransform.HasDefaultVariation);
                    //Note that we can't simply not parse the final transform if it contains nothing that should change the image
                    //because of one BIG difference - in Apophysis final transform is ALWAYS applied, not as normal transforms. It means
                    //that Apophysis generated flames may get messed up results if enf(fs) are mixed with final transform, so we can't just
                    //do what we should and skip affine transforms.
                    //
                    //This is actually the reason why I developed Metaphysis, and I don't want to risk that someone else will be fighting
                    //with messed up rendering results.
                    //
                    //I decided that it'd be worth a few more milliseconds while parsing to save many hours of puzzling why's the image messed
                    //up these days :). This may cost a few milliseconds WHILE RENDERING, but that should rather be a priority now.
                }
                else if (childNode.Name.ToLower() == "palette")
                {
                    // All whitespace is stripped so the colour map gets one continuous string,
                    // however the palette text was wrapped in the file.
                    MetaphysisColorMap map = new MetaphysisColorMap(childNode.InnerText.Replace("\r", "").Replace("\n", "").Replace(" ", "").Replace("\t", ""));
                    layer.ColorMap = map;
                }
                else 
                { 
                    // Any unexpected child element is logged and skipped; the rest of the flame is kept.
                    MetaphysisLog.Log(MessageImportance.High, "Unknown node type: \"" + childNode.Name + "\"");
                    continue;
                }
                _xformCounter = 0;
            }

            layer.PadWeightModifiers();

            //Keep Apophysis/Metaphysis layout
            layer.Scale = 100 * layer.Scale / flame.Size.X;

            flame.IsInitializing = false;

            // The sanity check runs only after parsing and scale conversion, so its ranges apply
            // to the converted values.
            CheckFlame(flame);

            return flame;
        }

        internal static TransformObject ParseTransform(XmlNode node, MetaphysisLayer parentLayer)
        {
            if (node == null) return null;

            TransformObject transform = new TransformObject(parentLayer);
            double t = 0.0;
            // Variable values are collected first and applied after the loop, so they are set only
            // once all variations on this transform have been added, whatever the attribute order.
            List<VarPair> pendingVariables = new List<VarPair>();
            string xformSuffix = "transform " + _xformCounter + " of " + parentLayer.Name;
            if (_xformCounter < 0) xformSuffix = "final transform of " + parentLayer.Name;

            foreach (XmlAttribute attribute in node.Attributes)
            {

                switch (attribute.Name.ToLower())
                {
                    case "weight":
                        ParseDoubleScalar(attribute.Value, out t);
                        transform.Weight = t;
                        break;
                    case "symmetry":
                        ParseDoubleScalar(attribute.Value, out t);
                        transform.Symmetry = t;
                        break;
                    case "color":
                        ParseDoubleScalar(attribute.Value, out t);
                        transform.Color = t;
                        break;
                    case "coefs":
                        // The matrix is built from the whole "coefs" string; the flag is also
                        // passed for "post", so both read the same string format.
                        transform.Transform = new TransformMatrix(transform, attribute.Value, true);
                        break;
                    case "chaos":
                        transform.WeightModifiers = new WeightModifierCollection(attribute.Value);
                        break;
                    case "plotmode":
                        // Any plotmode other than "off" (case-insensitive) counts as fully opaque.
                        transform.Opacity = (attribute.Value.ToLower() != "off") ? 1.0 : 0.0;
                        break;
                    case "opacity":
                        ParseDoubleScalar(attribute.Value, out t);
                        // Opacity is remapped as 2^ln(t): t = 1 gives 1, t = 0.5 gives about 0.62.
                        // t = 0 gives 0, and a negative t gives NaN.
                        transform.Opacity = Math.Pow(2, Math.Log(t));
                        break;
                    case "post":
                        transform.PostTransform = new TransformMatrix(transform, attribute.Value, true);
                        break;
                    default:
                        {
                        
                            if (VariationBase.IsRegisteredVariation(attribute.Name))
                            {
                                VariationBase varClass = VariationBase.InstanceFromName(attribute.Name);
                                ParseDoubleScalar(attribute.Value, out t);
                                varClass.Value = t;
                                transform.Variations.Add(varClass);                                
                            }
                            else if (VariationBase.IsRegisteredVariable(attribute.Name))
                            {
                                VarPair p = new VarPair();
                                p.Name = attribute.Name;
                                // This default is overwritten on the next line, since
                                // ParseDoubleScalar always sets t.
                                p.Value = VariationBase.GetDefaultVariableValue(attribute.Name);
                                ParseDoubleScalar(attribute.Value, out t);
                                p.Value = t;
                                pendingVariables.Add(p);
                            }
                            else
                            {
                                // Unknown attributes are only logged, so a flame using variations
                                // not registered here still loads, without them.
                                MetaphysisLog.Log(MessageImportance.Medium, "Invalid XML attribute: " + attribute.Name);
                            }
                        }break;
                }
            }

            foreach (VarPair p in pendingVariables)
            {
                transform.SetVariable(p.Name, p.Value);
            }

            // UpdateBindings runs last, after the matrices, variations and variables are all in
            // place.
            transform.UpdateBindings();
            return transform;
        }
    }
}
