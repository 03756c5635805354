/*
 * Loads and saves flame libraries kept as XML files in one directory, and parses flame, layer and
 * transform elements into the object model. Open reads the chosen file and then every other file
 * with a .metaphysis extension beside it, each through GetMetaFlameFromFile, which hands the flame
 * element to MetaphysisFlame.Parse. ParseFlame builds a flame from its attributes, turns each
 * layer child into a MetaphysisLayer and passes each xform or finalxform child to ParseTransform.
 * ParseFlame sets the static _xformCounter before each of those calls so ParseTransform can label
 * its log messages.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Xml;
using Metaphysis.Logging;

namespace Metaphysis.Core.Data {
    /// <summary>
    /// This class represents a collection of saved Metaphysis files in a directory on the disk
    /// </summary>
    public class MetaphysisFlameLibrary : FlameLibraryBase {
        #region Constructor
        /// <summary>
        /// The parameter-less constructor generates an instance of a new Fractal Flame Editor from scratch
        /// </summary>
        public MetaphysisFlameLibrary() {
            this.New();
        }

        /// <summary>
        /// The constructor accepting a file-name as an argument will open the file and possibly other Metaphysis constructs in the same directory as the input file.
        /// </summary>
        /// <param name="fileName">The input file</param>
        public MetaphysisFlameLibrary(string fileName) {
            Open(fileName);
        }
        #endregion
        #region Functions
        /// <summary>
        /// Open the flame in the file.
        /// </summary>
        /// <param name="fileName">The Metaphysis file name</param>
        public override void Open(string fileName) {
            var flame = GetMetaFlameFromFile(fileName);
            var file = new FileInfo(fileName);
            var dir = file.Directory;
            // The library takes the name of the containing folder, so a file inside a folder named
            // Spirals gives DocumentName "Spirals".
            DocumentName = dir.Name;
            // Each flame's render target is a .bmp in the same folder named after the flame, so a
            // flame named Orb targets Orb.bmp there.
            flame.DesiredTarget = dir.FullName + "\\" + flame.Name + ".bmp";
            // Flames is replaced, not appended to, so opening drops any flames loaded before; the
            // chosen file's flame goes in first, as parsed.
            this.Flames = new List<MetaphysisFlame>();
            this.Flames.Add(flame);
            var files = dir.GetFiles();
            MetaphysisFlame otherFlame;
            foreach (var f in files) {
                // The full names are compared as exact text, so a relative path is recognised but
                // the same file reached by a path of different case would be loaded twice.
                if (f.FullName != file.FullName) {
                    // Extension includes the dot and is lowered before comparing, so a file ending
                    // in ".Metaphysis" is picked up too.
                    if (f.Extension.ToLower() == ".metaphysis" || f.Extension.ToLower() == "metaphysis") {
                        otherFlame = GetMetaFlameFromFile(f.FullName);
                        otherFlame.DesiredTarget = dir.FullName + "\\" + otherFlame.Name + ".bmp";
                        // A Clone of each sibling flame is stored, not the parsed instance itself.
                        this.Flames.Add(otherFlame.Clone() as MetaphysisFlame);
                    }
                }
            }
        }

        /// <summary>
        /// Saves a new Metaphysis file to the specified location
        /// </summary>
        /// <param name="fileName">Either a full name of a file (including path) or a full path (direcory path from the root drive)</param>
        /// <param name="flame">The Metaphysis to save at the location specified by fileName</param>
        /// <remarks>
        /// If fileName is a path the file gets an auto-generated name with an extension of .metaphysis.
        /// If fileName is a full name of a file, the file gets saved with that name</remarks>
        public static void Save(string fileName, MetaphysisFlame flame) {
            // Only an existing directory takes the first branch; any other string, including a
            // file path that doesn't exist yet, is used as the target file name.
            DirectoryInfo dir = null;
            var fn = "";
            if (IsDirectory(fileName)) {
                dir = new DirectoryInfo(fileName);
                fn = flame.Name;
                if (String.IsNullOrEmpty(fn))
                    fn = "Metaphysis-" + dir.GetFiles().Length;
                fn = dir.FullName + @"\" + fn + ".metaphysis";
            } else {
                var file = new FileInfo(fileName);
                dir = file.Directory;
                fn = file.FullName;
            }
            // The saved document is a parameters element holding the flame XML followed by an
            // empty thumbnail element.
            var content = @"<parameters>" + "\n";
            content += flame.ToXML(false);
            content += @"<thumbnail>" + "\n" + @"</thumbnail>" + "\n";
            content += @"</parameters>";
            // Every line feed becomes a CR LF pair, so the written text uses Windows line endings.
            content = content.Replace("\n", "\r\n");
            WriteFile(fn, content);
        }

        /// <summary>
        /// Check if the file path is a directory and if the directory exists
        /// </summary>
        /// <param name="path">The input path</param>
        /// <returns>True if the input path is a directory and that directory exists</returns>
        static bool IsDirectory(string path) {
            // Returns true only when a directory exists at the path; a path the DirectoryInfo
            // constructor rejects is caught and counts as not a directory.
            bool result = false;
            try {
                var di = new DirectoryInfo(path);
                result = di.Exists;
                if (result == true) {
                    return true;
                }
            } catch (Exception) {
                result = false;
            }
            try {
                var fi = new FileInfo(path);
                result = fi.Exists;

            } catch (Exception) {
                result = false;
            }
            return false;
        }

        MetaphysisFlame GetMetaFlameFromFile(string fileName) {
            var data = ReadFile(fileName);
            XmlDocument doc = new XmlDocument();
            // LoadXml throws on malformed text and nothing here catches it, so the exception
            // reaches the caller of Open.
            doc.LoadXml(data);
            XmlNode root = FindMetaphysisRoot(doc);
            MetaphysisFlame flame = null;
            BitmapSource thumbnail = null;
            // Only flame and thumbnail children are looked at; with several flame elements the
            // last one wins, and with none the method returns null.
            foreach (XmlNode node in root.ChildNodes) {
                switch (node.Name.ToLower()) {
                    case "flame":
                        flame = MetaphysisFlame.Parse(node.OuterXml, false);
                        break;
                    case "thumbnail":
                        break;
                }
            }
            if (flame != null && thumbnail != null)
                flame.Thumbnail = thumbnail;
            return flame;
        }

        /// <summary>
        /// The new modifier hides the base class member of the same signature, so calls made
        /// through this class run this version.
        /// </summary>
        internal static new MetaphysisFlame ParseFlame(XmlNode node) {
            if (node == null) return null;

            var flame = new MetaphysisFlame();
            // IsInitializing stays true while attributes and layers are filled in and is cleared
            // just before CheckFlame.
            flame.IsInitializing = true;
            var invalidAttr = false;
            // Get flame attribures
            double x = 0.0, y = 0.0, d = 0.0;
            // Attributes are handled in document order; unknown names are ignored, and an invalid
            // size stops the loop at once.
            foreach (XmlAttribute att in node.Attributes) {
                switch (att.Name.ToLower()) {
                    case "name":
                        // An empty name keeps whatever name the new MetaphysisFlame already has.
                        if (String.IsNullOrEmpty(att.Value)) {
                            MetaphysisLog.Log(MessageImportance.High, "Empty name attribute. Assigning default value");
                        } else {
                            flame.Name = att.Value;
                        }
                        break;
                    case "author":
                        flame.Author = att.Value;
                        break;
                    case "description":
                        flame.Description = att.Value;
                        break;
                    case "version":
                        // A version mismatch is only logged; parsing carries on.
                        if (att.Value.ToLower() != _versionTagString.ToLower()) {
                            MetaphysisLog.Log(MessageImportance.High, "Flame generated by different version (\"" + att.Value + "\")");
                        }
                        break;
                    case "size":
                        // Both parsed sizes must be above zero; a width or height of 0 or less
                        // marks the flame invalid.
                        FlameLibraryBase.ParseDoubleVector2(att.Value, out x, out y);
                        if (x <= 0 || y <= 0) {
                            MetaphysisLog.Log(MessageImportance.Critical, "Invalid values in size attribute: \"" + att.Value + "\"");
                            invalidAttr = true;
                        } else {
                            flame.Size = new Point(x, y);
                        }
                        break;
                    case "oversample":
                        // Int32.Parse throws on text that isn't a whole number, such as "2.5", and
                        // nothing here catches it.
                        flame.Oversample = Int32.Parse(att.Value);
                        break;
                    case "quality":
                        flame.Quality = Int32.Parse(att.Value);
                        break;
                }
                if (invalidAttr) break; // No need to continue
            }

            // A rejected size discards the partly filled flame and returns a fresh MetaphysisFlame
            // rather than null.
            if (invalidAttr) {
                return new MetaphysisFlame();
            }

            // Parse child nodes
            // Each child node is a layer
            if (node.ChildNodes.Count == 0) {
                // An element with no children is logged but still completes, giving a flame with
                // no layers.
                MetaphysisLog.Log(MessageImportance.Critical, "No layers in flame. The parser is in an invalid state.");
            }
            foreach (XmlNode item in node.ChildNodes) {
                // Names are compared in lower case, so <Layer> counts; every other child,
                // including comment nodes whose Name is #comment, is logged and skipped.
                if (item.Name.ToLower() == "layer") {
                    // Create the new layer and add it to the flame
                    var layer = new MetaphysisLayer(flame);

                    // Parse attributes
                    foreach (XmlAttribute att in item.Attributes) {
                        switch (att.Name.ToLower()) {
                            case "name":
                                if (String.IsNullOrEmpty(att.Value)) {
                                    MetaphysisLog.Log(MessageImportance.High, "Empty layer name attribute. Assigning default value");
                                    // Layers already parsed set the number, so an unnamed layer
                                    // found after two others becomes "Layer 3".
                                    layer.Name = "Layer " + (flame.Layers.Count + 1); // Count + 1 to ignore 0 based index
                                } else {
                                    layer.Name = att.Value;
                                }
                                break;
                            case "center":
                                // Unlike size, center and the other layer values below are stored
                                // without any range check.
                                ParseDoubleVector2(att.Value, out x, out y);
                                layer.Center = new Point(x, y);
                                break;
                            case "scale":
                                ParseDoubleScalar(att.Value, out d);
                                layer.Scale = d;
                                break;
                            case "rotate":
                                ParseDoubleScalar(att.Value, out d);
                                layer.Rotate = d;
                                break;
                            case "filter":
                                ParseDoubleScalar(att.Value, out d);
                                layer.Filter = d;
                                break;
                            case "background":
                                // The text is read as three byte channels and becomes an opaque
                                // colour.
                                byte r, g, b;
                                ParseByteVector3(att.Value, out r, out g, out b);
                                layer.Background = Color.FromRgb(r, g, b);
                                break;
                            case "brightness":
                                ParseDoubleScalar(att.Value, out d);
                                layer.Brightness = d;
                                break;
                            case "gamma":
                                ParseDoubleScalar(att.Value, out d);
                                layer.Gamma = d;
                                break;
                            // Both spellings of the attribute set the same property.
                            case "gamma_treshold":
                            case "gamma_threshold":
                                ParseDoubleScalar(att.Value, out d);
                                layer.GammaTreshold = d;
                                break;
                            case "vibrancy":
                                ParseDoubleScalar(att.Value, out d);
                                layer.Vibrancy = d;
                                break;
                            case "zoom":
                                ParseDoubleScalar(att.Value, out d);
                                layer.Zoom = d;
                                break;
                            case "composemode":
                                // Whichever of composemode and opacity comes first creates
                                // ComposeData and fills the other field with its default;
                                // opacity="0.5" then composemode="screen" ends as Screen at 0.5,
                                // and composemode alone leaves opacity at 1.0.
                                if (layer.ComposeData == null) {
                                    layer.ComposeData = new ComposeData(ComposeData.StringToComposeMode(att.Value), 1.0);
                                } else {
                                    layer.ComposeData.ComposeMode = ComposeData.StringToComposeMode(att.Value);
                                }
                                break;
                            case "opacity":
                                ParseDoubleScalar(att.Value, out d);
                                if (layer.ComposeData == null) {
                                    layer.ComposeData = new ComposeData(ComposeModes.Normal, d);
                                } else {
                                    layer.ComposeData.Opacity = d;
                                }
                                break;
                        }
                    }

                    // Parse transform nodes
                    foreach (XmlNode xformNode in item.ChildNodes) {
                        // _xformCounter is static state read by ParseTransform for its log label,
                        // so it is set before each call: 1 here, -1 for a final transform, and
                        // back to 0 after every child.
                        FlameLibraryBase._xformCounter = 1;
                        if (xformNode.Name.ToLower() == "xform") {
                            var xform = ParseTransform(xformNode, layer);
                            if (xform != null) {
                                layer.Transforms.Add(xform);
                            }
                            FlameLibraryBase._xformCounter++;
                        } else if (xformNode.Name.ToLower() == "finalxform") {
                            FlameLibraryBase._xformCounter = -1;
                            var xform = ParseTransform(xformNode, layer);
                            if (xform != null) {
                                layer.FinalTransform = xform;
                            }
                            // The final transform is turned on if the matrix, the post matrix or
                            // the variations differ from their defaults.
                            layer.EnableFinalTransform = !layer.FinalTransform.Transform.IsIdentity || !layer.FinalTransform.PostTransform.IsIdentity || !layer.FinalTransform.HasDefaultVariation;
                        } else if (xformNode.Name.ToLower() == "palette") {
                            // All whitespace is stripped so the colour map receives one unbroken
                            // run of text, however the file wraps it.
                            var text = xformNode.InnerText.Replace("\r", "").Replace("\n", "").Replace(" ", "").Replace("\t", "");
                            var palette = new MetaphysisColorMap(text);
                            layer.ColorMap = palette;
                        } else {
                            // Any other child aborts the whole parse: the flame and its earlier
                            // layers are dropped and an empty flame is returned.
                            MetaphysisLog.Log(MessageImportance.Critical, "Unknown node type: \"" + xformNode.Name + "\"");
                            return new MetaphysisFlame(); // Return an empty flame to indicate that nothing was found
                        }
                        FlameLibraryBase._xformCounter = 0;
                    }
                    layer.PadWeightModifiers();
                    // Each layer is inserted at the front, so Layers ends in reverse file order
                    // and the last layer element becomes index 0.
                    flame.Layers.Insert(0, layer);
                } else {
                    MetaphysisLog.Log(MessageImportance.Critical, "Unknown node type: \"" + item.Name + "\"");
                }
            }
            flame.IsInitializing = false;
            FlameLibraryBase.CheckFlame(flame);
            return flame;
        }

        internal static new TransformObject ParseTransform(XmlNode node, MetaphysisLayer parentLayer) {
            if (node == null) return null;
            var xform = new TransformObject(parentLayer);
            double value = 0.0; // Used as a temp conversion helper variable
            // Variable values are gathered here and applied only after all attributes are read, so
            // they take effect once every variation on the node has been added, whatever the
            // attribute order.
            var varPairs = new List<VarPair>();

            // The label feeds only the log messages below: "transform 1" for a normal xform, and
            // "final transform" when the counter is negative.
            var nodeName = "transform " + FlameLibraryBase._xformCounter;
            if (FlameLibraryBase._xformCounter < 0)
                nodeName = "final transform";

            foreach (XmlAttribute att in node.Attributes) {
                switch (att.Name.ToLower()) {
                    case "weight":
                        FlameLibraryBase.ParseDoubleScalar(att.Value, out value);
                        xform.Weight = value;
                        break;
                    case "symmetry":
                        FlameLibraryBase.ParseDoubleScalar(att.Value, out value);
                        xform.Symmetry = value;
                        break;
                    case "color":
                        FlameLibraryBase.ParseDoubleScalar(att.Value, out value);
                        xform.Color = value;
                        break;
                    case "coefs":
                        // coefs and post each build a TransformMatrix from the attribute text,
                        // with this transform as its owner.
                        xform.Transform = new TransformMatrix(xform, att.Value, false);
                        break;
                    case "chaos":
                        xform.WeightModifiers = new WeightModifierCollection(att.Value);
                        break;
                    case "plotmode":
                        // plotmode is accepted but has no effect beyond the log entry.
                        MetaphysisLog.Log(MessageImportance.High, "This flame specified the \"plotmode\" attribute in " + nodeName + " which is deceprated. It will be ignored");
                        break;
                    case "opacity":
                        FlameLibraryBase.ParseDoubleScalar(att.Value, out value);
                        xform.Opacity = value;
                        break;
                    case "post":
                        xform.PostTransform = new TransformMatrix(xform, att.Value, false);
                        break;
                    default:
                        // Check if this attribute is a variation
                        if (VariationBase.IsRegisteredVariation(att.Name)) {
                            var variation = VariationBase.InstanceFromName(att.Name);
                            FlameLibraryBase.ParseDoubleScalar(att.Value, out value);
                            variation.Value = value;
                            xform.Variations.Add(variation);
                        } else if (VariationBase.IsRegisteredVariable(att.Name)) {
                            var varPair = new VarPair {
                                Name = att.Name,
                                Value = VariationBase.GetDefaultVariableValue(att.Name)
                            };
                            FlameLibraryBase.ParseDoubleScalar(att.Value, out value);
                            varPair.Value = value;
                            varPairs.Add(varPair);
                        } else {
                            MetaphysisLog.Log(MessageImportance.High, "Invalid attribute in " + nodeName + ": " + att.Name);
                        }
                        break;
                }
            }
            foreach (VarPair varPair in varPairs) {
                xform.SetVariable(varPair.Name, varPair.Value);
            }
            xform.UpdateBindings();
            return xform;
        }
        #endregion
    }
}
