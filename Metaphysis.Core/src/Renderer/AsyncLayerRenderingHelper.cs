using Metaphysis.Core.Data;
using Metaphysis.Logging;
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Effects;

namespace Metaphysis.Core.Renderer
{
    /// <summary>
    /// A class that manages and coordinates rendering threads that slave on a single fractal flame layer each
    /// </summary>
    public class AsyncLayerRenderingHelper
    {
        private ManagedRenderer[] _renderers;
        private double[] _progressValues = new double[] { 0.0 };
        private bool[] _progressComplete = new bool[] { false };
        private ObservableCollection<MetaphysisLayer> _layers = new ObservableCollection<MetaphysisLayer>();
        private int _width;
        private int _height;
        private uint _layerCount = 1;
        private double _density = 5.0;
        private Dispatcher _dispatcher;
        private bool _running = false;
        private System.Windows.Media.Color _background = Colors.Black;
        private uint _forcedThreads = 0;
        private BitmapSource _outputBitmap;
        private string _jobID = "";
        public event OnProgressCallback OnProgress;
        public event EventHandler OnComplete;
        public event EventHandler OnBegin;
        /// <summary>
        /// Reports progress to the UI thread from the child
        /// </summary>
        /// <param name="sender">Child managed renderer</param>
        /// <param name="progress">Child progress</param>
        private void OnRendererProgress(object sender, double progress)
        {
            // Tag is the layer index set in Start, used to choose the progress slot.
            int jobIndex = ((sender as ManagedRenderer).Tag);
            double progValue = 0;
            _progressValues[jobIndex] = progress;
            uint actualAverageIterationsPerSecond = 0;
            int max_time = 0;
            for (int i = 0; i < _layerCount; i++)
            {
                progValue += _progressValues[i];
                actualAverageIterationsPerSecond += _renderers[i].AverageIterationsPerSecond;
                // The remaining time is taken from the slowest renderer, not the average.
                max_time = Math.Max((int)_renderers[i].TimeRemaining.TotalSeconds, max_time);
            }
            progValue /= _layerCount;
            actualAverageIterationsPerSecond /= _layerCount;
            this.TimeRemaining = TimeSpan.FromSeconds(max_time);
            this.AverageIterationsPerSecond = actualAverageIterationsPerSecond;
            this.RaiseOnProgress(this, progValue);
        }

        /// <summary>
        /// Reports completion to the UI thread from the child
        /// </summary>
        /// <param name="sender">Child managed renderer</param>
        /// <param name="e">Arguments</param>
        private void OnRendererComplete(object sender, EventArgs e)
        {
            int jobIndex = ((sender as ManagedRenderer).Tag);
            bool fullCompletion = true;
            _progressComplete[jobIndex] = true;
            // Composition begins only once every renderer has reported completion.
            for (int i = 0; i < _layerCount; i++)
            {
                fullCompletion &= _progressComplete[i];
            }
            if (fullCompletion)
            {
                MetaphysisLog.Log(MessageImportance.Regular, _jobID + ":All layer rendering threads completed - beginning composition");
                List<byte[]> buffers = new List<byte[]>();
                List<ComposeData> cdatas = new List<ComposeData>();
                for (int i = 0; i < _layerCount; i++)
                {
                    ManagedRenderer s = _renderers[i];
                    MetaphysisLayer l = _layers[i];
                    byte[] lastRender = s.LastFullRenderOutputPixels;
                    // Layer properties are read through the dispatcher. A missing ComposeData
                    // falls back to Normal at full opacity.
                    ComposeData cdata = l.InvokePropertyDescriptorGet(MetaphysisLayer.ComposeDataProperty, _dispatcher) as ComposeData;
                    if (cdata == null)
                    {
                        cdata = new ComposeData(ComposeModes.Normal,1);
                    }
                    buffers.Add(lastRender);
                    cdatas.Add(cdata);
                }
                //This method call (Dispatcher.Invoke) IS supposed to block the calling thread
                _dispatcher.Invoke(new ActionDelegate(() =>
                {
                    // Buffers are passed in layer order, so layer 0 ends up on top and the last
                    // layer sits directly over the background of layer 0's flame.
                    LayerComposer lc = new LayerComposer(new Vector2(_width, _height), buffers, cdatas, _layers[0].Flame.PivotBackground);
                    _outputBitmap = lc.Compose();
                }));
                MetaphysisLog.Log(MessageImportance.Regular, _jobID + ":Composition completed. Reporting status to the front-end");
                // OutputBitmap is only non-null while OnComplete handlers run; it is cleared right
                // after they return.
                this.RaiseOnComplete(this);
                MetaphysisLog.Log(MessageImportance.Regular, _jobID + ":Resetting instance of asynchronious layer rendering helper");
                _outputBitmap = null;
            }
        }

        /// <summary>
        /// Calls event handlers bind to asynchronious layer rendering helper's progress reporting event
        /// </summary>
        /// <param name="sender">Event caller</param>
        /// <param name="progress">Progress value</param>
        private void RaiseOnProgress(object sender, double progress)
        {
            if (OnProgress != null)
            {
                OnProgress.Invoke(sender, progress);
            }
        }

        /// <summary>
        /// Calls event handlers bind to a completion event of the asynchronious layer rendering helper
        /// </summary>
        /// <param name="sender">Event caller</param>
        private void RaiseOnComplete(object sender)
        {
            this._running = false;
            if (OnComplete != null)
            {
                OnComplete.Invoke(sender, new EventArgs());
            }
        }

        /// <summary>
        /// Calls event handlers bind to a invokation event of the asynchronious layer rendering helper
        /// </summary>
        /// <param name="sender">Event caller</param>
        private void RaiseOnBegin(object sender)
        {
            this._running = true;
            if (OnBegin != null)
            {
                OnBegin.Invoke(sender, new EventArgs());
            }
        }
        /// <summary>
        /// Initializes an instance of the AsyncLayerRenderingHelper by binding the reference model and slave renderers
        /// </summary>
        /// <param name="flame">Reference model</param>
        /// <param name="width">Target width</param>
        /// <param name="height">Target height</param>
        /// <param name="density">Specific point density</param>
        /// <param name="dispatcher">Dispatcher of a UI thread</param>
        private void Initialize(MetaphysisFlame flame, int width, int height, double density, Dispatcher dispatcher)
        {
            _layers = flame.Layers;
            _width = width;
            _height = height;
            _density = density;
            _dispatcher = dispatcher;
            _background = flame.PivotLayer.Background;
            // Each layer gets its own renderer.
            _layerCount = (uint)_layers.Count;
            _renderers = new ManagedRenderer[_layerCount];
            _progressComplete = new bool[_layerCount];
            _progressValues = new double[_layerCount];
            _jobID = flame.Name;
            MetaphysisLog.Log(MessageImportance.Regular, _jobID + ": Initialized asynchronious layer renderer");
            MetaphysisLog.Log(MessageImportance.Regular, _jobID + ": Configured asynchronious layer renderer: it will render " + _layers.Count + " layers where each layer has a size of " + _width + "x" + _height + "pixels and a point density of " + _density);
        }

        /// <summary>
        /// Initializes an instance of the AsyncLayerRenderingHelper by binding the reference model and slave renderers
        /// </summary>
        /// <param name="flame">Reference model</param>
        /// <param name="width">Target width</param>
        /// <param name="height">Target height</param>
        /// <param name="density">Specific point density</param>
        /// <param name="dispatcher">Dispatcher of a UI thread</param>
        public AsyncLayerRenderingHelper(MetaphysisFlame flame, int width, int height, double density, Dispatcher dispatcher)
        {
            Initialize(flame, width, height, density, dispatcher);
        }

        /// <summary>
        /// Starts sub-rendering jobs
        /// </summary>
        public void Start()
        {
            int jobThreadCount = (int)_forcedThreads;
            if (_forcedThreads == 0)
            {
                // Sixteen threads are shared among the layers, with at least one each. For
                // example, 3 layers get 5 threads each.
                jobThreadCount = (int)Math.Max(1, Math.Floor((double)ManagedRenderer.DefaultThreadCount / this._layerCount));
            }
            MetaphysisLog.Log(MessageImportance.Regular, this._jobID + ": Calculated thread count for renderer instances: each instance get " + jobThreadCount + " threads");
            // A render started again waits for every layer anew.
            _progressComplete = new bool[_layerCount];
            for (int i = 0; i < _layerCount; i++)
            {
                this._renderers[i] = new ManagedRenderer();
                _renderers[i].Tag = i;
                _renderers[i].OnComplete += this.OnRendererComplete;
                _renderers[i].OnProgress += this.OnRendererProgress;
                if (!(_renderers[i].StartAsynchroniousRender(_layers[i], _width, _height, _density, _dispatcher, jobThreadCount)))
                {
                    MetaphysisLog.Log(MessageImportance.AbortRenderProcess, _jobID + "The renderer has thrown a critical error. The operation was cancelled (flags: UserModeException | " + ((_layers[i] == null) ? ("LayerNullReference") : ("LayerInitializationCompletedBeforeException")));
                    // On a failed start, only the renderers already started are aborted, and
                    // OnBegin is not raised.
                    for (int ii = 0; ii < i; ii++)
                    {
                        _renderers[ii].Abort();
                    }
                    return;
                }
            }
            MetaphysisLog.Log(MessageImportance.Regular, _jobID + ": All rendering threads have been invoked. Reporting status to the front-end");
            this.RaiseOnBegin(this);
        }

        /// <summary>
        /// Pauses sub-rendering jobs
        /// </summary>
        public void Pause()
        {
            for (int i = 0; i < _layerCount; i++)
            {
                _renderers[i].IsAsynchroniousRenderSuspended = true;
            }
        }

        /// <summary>
        /// Resumes sub-rendering jobs
        /// </summary>
        public void Resume()
        {
            for (int i = 0; i < _layerCount; i++)
            {
                _renderers[i].IsAsynchroniousRenderSuspended = false;
            }
        }

        /// <summary>
        /// Stops sub-rendering jobs
        /// </summary>
        public void Stop()
        {
            for (int i = 0; i < _layerCount; i++)
            {
                _renderers[i].StopAsynchroniousRender();
            }
        }

        /// <summary>
        /// Returns composed rendering output. Must wait for the render to complete or it will be null
        /// </summary>
        public BitmapSource OutputBitmap
        {
            get
            {
                return this._outputBitmap;
            }
        }

        /// <summary>
        /// Time remaining to accomplish the rendering
        /// </summary>
        public TimeSpan TimeRemaining { get; private set; }

        /// <summary>
        /// Returns average iterations per second counter
        /// </summary>
        public uint AverageIterationsPerSecond { get; private set; }

        /// <summary>
        /// Returns point density that is actually reached by child renderers (i.a. if each child renderer renders at point density of 5, total point density is 5*number_of_renderers)
        /// </summary>
        public double DetermineActualDensity()
        {
            if (this._renderers == null)
            {
                return 0.0;
            }
            if (this._renderers.Length == 0)
            {
                return 0.0;
            }
            if (this._renderers[0] == null)
            {
                return 0.0;
            }
            // This assumes every renderer runs at the same density as the first.
            return this._renderers[0].WorkingDensity() * _layerCount;
        }

        /// <summary>
        /// Returns true if the rendering is running
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return this._running;
            }
        }

        /// <summary>
        /// Saves image output
        /// </summary>
        /// <param name="targetFile">Path of the output image file</param>
        public void SaveLastRenderOutputToFile(string targetFile)
        {
            FileInfo oFile = new FileInfo(targetFile);
            string ext = oFile.Extension;
            if (ext.StartsWith("."))
            {
                ext = ext.Substring(1);
            }
            
            //Select file encoder
            ImageFormat encoder;
            switch (ext.ToLower())
            {
                case "jpg":case "jpeg":
                    MetaphysisLog.Log(MessageImportance.Regular, this._jobID + ": Output image file format will be \"JPEG\"");
                    encoder = ImageFormat.Jpeg;
                    break;
                case "bmp":
                    MetaphysisLog.Log(MessageImportance.Regular, this._jobID + ": Output image file format will be \"BMP\"");
                    encoder = ImageFormat.Bmp;
                    break;
                case "png":
                    MetaphysisLog.Log(MessageImportance.Regular, this._jobID + ": Output image file format will be \"PNG\" - transparency will be stored");
                    encoder = ImageFormat.Png;
                    break;
                default:
                    MetaphysisLog.Log(MessageImportance.Regular, this._jobID + ": Output image file format will be \"BMP\" - this decision was made by the fallback rule (unknown extension of desired output image file)");
                    encoder = ImageFormat.Bmp;
                    break;
            }
            System.Drawing.Bitmap drawBitmap = null;
            using (MemoryStream outStream = new MemoryStream())
            {
                // The WPF bitmap is sent through an in-memory BMP so that System.Drawing can load
                // it.
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(OutputBitmap as WriteableBitmap));
                enc.Save(outStream);
                // GDI+ reads a bitmap's stream lazily, so a copy is kept before the stream closes.
                using (System.Drawing.Bitmap streamBitmap = new System.Drawing.Bitmap(outStream))
                    drawBitmap = new System.Drawing.Bitmap(streamBitmap);
            }

            // JPEG and BMP are written after flattening onto the background colour. PNG saves the
            // unflattened bitmap with its alpha.
            var outputTargetBitmap = new Bitmap(drawBitmap.Width, drawBitmap.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            Graphics graphics = Graphics.FromImage(outputTargetBitmap);
            System.Drawing.Brush brush = new SolidBrush(System.Drawing.Color.FromArgb(this._background.R,this._background.G,this._background.B));
            graphics.FillRectangle(brush, new Rectangle(0, 0, drawBitmap.Width, drawBitmap.Height));

            graphics.DrawImage(drawBitmap, 0, 0);
            if (encoder == ImageFormat.Png)
                drawBitmap.Save(targetFile, encoder);
            else
                outputTargetBitmap.Save(targetFile, encoder);

            graphics.Dispose();
            outputTargetBitmap.Dispose();
            brush.Dispose();
            drawBitmap.Dispose();
            graphics = null;
            outputTargetBitmap = null;
            brush = null;
            drawBitmap = null;
        }
    }
    }
