using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Metaphysis.Core.Data;
using Metaphysis.Logging;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;

namespace Metaphysis.Core.Renderer
{
    /// <summary>
    /// Managed implementation of the rendering interface <see cref="IRenderer"/>
    /// </summary>
    public sealed partial class ManagedRenderer : IRenderer
    {
        /// <summary>
        /// The number of threads to launch when rendering.
        /// </summary>
        public const int DefaultThreadCount = 16;
        
        /// <summary>
        /// Each transform's chaos table has this many slots, and the slot picked at random decides
        /// which transform runs next.
        /// </summary>
        private const int _chaosTableSize = 1024;
        private const int _defaultNumThreads = 16;
        private const uint _relaxInterval = 131071;

        #region Instance data
        /// <summary>
        /// Determines how busy is the renderer. Not for using with sockets. It is value is not reliable.
        /// </summary>
        public static int BusyInstances = 0;

        private Vector2 _frameSize = new Vector2(0, 0);
        private Vector2 _bufferSize = new Vector2(0, 0);
        
        private WriteableBitmap _currentFrameBitmap;
        private WriteableBitmap _lastFullFrameBitmap;
        private MetaphysisLayer _lastFullFrameLayer = null;
        private byte[] _lastFullFrameBitmapPixels;
        private byte[] _currentFrameBitmapSampledBuffer;
        private int _frameBitmapStride;
        private MetaphysisLayer _currentLayer = null;

        private double _actualDensity = 0;
        private double _scale = 25.0;
        private string _layerName = "";
        private Dispatcher _threadDispatcher = null;

        private bool _isRenderingFlag = false;
        private bool _isStoppedFlag = false;
        private bool _isSuspendedFlag = false;
        private bool _suppressEventsFlag = false;

        private int _numThreadsAssigned = _defaultNumThreads;

        private double[] _progressValues = new double[_defaultNumThreads];
        private bool[] _progressComplete = new bool[_defaultNumThreads];
        
        private uint _lastIPS;
        private uint _currentIPS;
        private uint _averageIPS;
        private uint _iterationsDone = 0;
        private uint _maxIterations = 0;
        
        private bool _onBeginWasRaised = false;

        private Vector4[] _currentFrameBitmapBuffer = null;
        #endregion
        #region Event handlers
        /// <summary>
        /// Occurs during rendering progress, marked by percentages.
        /// </summary>
        public event OnProgressCallback OnProgress;
        /// <summary>
        /// Occurs when rendering completed.
        /// </summary>
        public event EventHandler OnComplete;
        /// <summary>
        /// Occurs when first data is about to be rendered.
        /// </summary>
        public event EventHandler OnBegin;

        /// <summary>
        /// Overall progress is the mean of the per-thread values over the assigned threads.
        /// </summary>
        private void OnThreadProgress(int tnum, double progress)
        {
            _progressValues[tnum] = progress;
            double progr = 0;

            for (int i = 0; i < _numThreadsAssigned; i++)
                progr += _progressValues[i];

            progr = progr / _numThreadsAssigned;
            AsynchroniousRenderingProgress = progr;
            RaiseOnProgress(this, progr);
        }

        private void OnThreadComplete(int tnum)
        {
            MetaphysisLog.Log(MessageImportance.Verbose, _layerName + ": Managed rendering thread #" + tnum +
                                                         " reported finalization");
            // Only the thread whose report completes the set triggers finalization; the lock
            // keeps two threads that finish together from both seeing the set complete.
            bool allReported = true;
            lock (_progressComplete)
            {
                _progressComplete[tnum] = true;
                for (int i = 0; i < _numThreadsAssigned; i++)
                    allReported = allReported && _progressComplete[i];
            }

            //all threads reported completition
            if (allReported)
                OnAllThreadsComplete();
        }

        private void OnAllThreadsComplete()
        {
            MetaphysisLog.Log(MessageImportance.Verbose, _layerName + ": All managed rendering threads reported finalization");

            // The bitmaps belong to the dispatcher thread, so finalization is marshalled there
            // when a dispatcher was given.
            if (_threadDispatcher != null)
                _threadDispatcher.Invoke(new ActionDelegate(FinalizeRenderer));
            else
                FinalizeRenderer();

            _threadDispatcher = null;

            // BusyInstances is static, so the lock is taken on the type rather than on an
            // instance.
            lock (typeof(ManagedRenderer))
                BusyInstances--;
        }

        private void RaiseOnProgress(object sender, double progress)
        {
            if (_suppressEventsFlag)
                return;

            if (OnProgress != null)
                OnProgress(sender, progress);
        }

        private void RaiseOnComplete(object sender)
        {
            if (_suppressEventsFlag)
                return;

            if (OnComplete != null)
                OnComplete(sender, new EventArgs());
        }

        private void RaiseOnBegin(object sender)
        {
            // Every worker thread calls this, but OnBegin is raised only once per render. The flag
            // is reset in FinalizeRenderer.
            if (_onBeginWasRaised || _suppressEventsFlag)
                return;

            if (OnBegin != null)
                OnBegin(sender, new EventArgs());

            _onBeginWasRaised = true;
        }

        #endregion

        #region Renderer
        /// <summary>
        /// Must run on the dispatcher thread that will own the WriteableBitmap.
        /// </summary>
        private void CreateBuffers()
        {
            int width = (int)_frameSize.u;
            int height = (int)_frameSize.v;
            _currentFrameBitmap = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            // Bgra32 is 32 bits, which gives 4 bytes per pixel. A 640 pixel row is therefore 2560
            // bytes.
            _frameBitmapStride = width * ((_currentFrameBitmap.Format.BitsPerPixel + 7) / 8);
            _currentFrameBitmapSampledBuffer = new byte[_frameBitmapStride * height];
        }

        /// <summary>
        /// Samples the accumulated points into the bitmap, keeps a copy as the last full output,
        /// raises OnComplete, then resets all per-render state. Clearing _isRenderingFlag here is
        /// what releases the wait loops in the render start methods.
        /// </summary>
        private void FinalizeRenderer()
        {
            // The density is measured from the iterations actually done, so a stopped render
            // reports less than was requested.
            _actualDensity = WorkingDensity();
            if (_suppressEventsFlag == false)
                SampleBuffersToBitmap();

            //assign a copy of the current bitmap to the 'last full render output'
            if (_currentFrameBitmap != null || _suppressEventsFlag == false)
            {
                _lastFullFrameBitmap = _currentFrameBitmap.Clone();
                _lastFullFrameLayer = _currentLayer;
            }

            RaiseOnComplete(this);

            //clear data
            _currentFrameBitmapSampledBuffer = null;
            _frameBitmapStride = 0;
            _frameSize = new Vector2();
            _currentFrameBitmap = null;
            _isSuspendedFlag = false;
            _isStoppedFlag = false;
            _isRenderingFlag = false;
            _progressComplete = new bool[_defaultNumThreads];
            _progressValues = new double[_defaultNumThreads];
            _currentLayer = null;
            _actualDensity = 0;
            _onBeginWasRaised = false;
            _iterationsDone = 0;
            NumThreadsAssigned = 0;
        }
        /// <summary>
        /// Builds one chaos table per transform. For transform i, slot j holds the index of the
        /// next transform, and the number of slots each target gets is proportional to its weight
        /// times i's modifier for it. A modifier that is not listed counts as 1. For example, with
        /// two targets of weight 1 and 3, wsum is 4 and t steps by 4/1024, so slots 0..255 get
        /// target 0 and slots 256..1023 get target 1.
        /// </summary>
        private void CreateChaosTables()
        {
            int count = _currentLayer.Transforms.Count;
            double wsum = 0;
            double[] wij = new double[count];
            for (int i = 0; i < count; i++)
            {
                _currentLayer.Transforms[i].ChaosTable = new int[_chaosTableSize];
                wsum = 0;
                for (int j = 0; j < count; j++)
                {
                    double mod = 1;
                    if (j < _currentLayer.Transforms[i].WeightModifiers.Count)
                        mod = _currentLayer.Transforms[i].WeightModifiers[j];

                    // The modifier comes from row i, but the weight belongs to the target
                    // transform j.
                    wij[j] = _currentLayer.Transforms[j].Weight * mod;
                    wsum += wij[j];
                }
                
                if (wsum > 0)
                {
                    double t = 0;
                    for (int j = 0; j < _chaosTableSize; j++)
                    {
                        int k = -1;
                        double z = 0;
                        do
                        {
                            k++;
                            z += wij[k];
                        } while (((z <= t) && (k < (count - 1))));

                        _currentLayer.Transforms[i].ChaosTable[j] = k;
                        t += wsum / _chaosTableSize;
                    }
                }
                else
                {
                    for (int j = 0; j < _chaosTableSize; j++)
                        _currentLayer.Transforms[i].ChaosTable[j] = -1;
                }
            }
        }

        /// <summary>
        /// Rendering needs a layer, at least one transform and a non-zero frame area.
        /// </summary>
        private bool StatusValidForRendering()
        {
            //flame loaded?
            if (_currentLayer == null)
                return false;
            //transforms found?
            if (_currentLayer.Transforms.Count == 0)
                return false;
            //size is zero?
            if (_frameSize.u * _frameSize.v == 0)
                return false;
            //ready to render            
            return true;
        }

        /// <summary>
        /// Renders flame layer in current thread in foreground. Blocks until render is completed.
        /// </summary>
        /// <param name="layer">The flame layer to render</param>
        /// <param name="sizeX">Horizontal size</param>
        /// <param name="sizeY">Vertical size</param>
        /// <param name="pointDensity">Points per pixel count. Specify 0 to determine automatically.</param>
        /// <param name="dispatcher">The calling dispatcher. By using dispatcher it's possible to ensure hardware resource cross thread access restrictions.</param>
        /// <returns><see langword="true"/> if operation is successful; otherwise, <see langword="false"/>.</returns>
        public bool RenderSynchronious(MetaphysisLayer layer, int sizeX, int sizeY, double pointDensity, Dispatcher dispatcher)
        {
            //end any asynchronious renders.
            if (_isRenderingFlag)
                StopAsynchroniousRender();
            // Waits until the stopped threads have finalized, because finalization clears this
            // flag.
            while (_isRenderingFlag) //force it to stop rendering.
                Thread.Sleep(100);

            _currentLayer = layer;
            _threadDispatcher = dispatcher;
            _isRenderingFlag = true;
            _suppressEventsFlag = false;
            // A synchronous render uses a single worker, numbered 0.
            _numThreadsAssigned = NumThreadsAssigned = 1;
            
            InitializeBuffers(sizeX, sizeY);
            // A null buffer means allocation failed and the user was already shown a message.
            if (_currentFrameBitmapBuffer == null)
            {
                _isRenderingFlag = false;
                return false; //unable to allocate buffers
            }

            CreateChaosTables();
            if (pointDensity == 0)
                _actualDensity = _currentLayer.Flame.Quality;
            else
                _actualDensity = pointDensity;

            _scale = WorkingScale(sizeX);

            _maxIterations = WorkingIterations();

            //start render
            if (_currentLayer == null)
                return false;

            lock (typeof(ManagedRenderer))
                BusyInstances++;
            RenderThreadInfo rti = new RenderThreadInfo() { IsSync = true, ThreadNum = 0 };
            // Runs the worker on the calling thread, so this call returns only after finalization.
            RenderThreadRunner(rti);

            return true;
        }
        #region Async.
        /// <summary>
        /// Starts rendering the flame layer. This method spawns 16 working threads for rendering.
        /// </summary>
        /// <param name="layer">The flame layer to render</param>
        /// <param name="sizeX">Horizontal size</param>
        /// <param name="sizeY">Vertical size</param>
        /// <param name="pointDensity">Points per pixel count. Specify 0 to determine automatically.</param>
        /// <param name="dispatcher">The calling dispatcher. By using dispatcher it's possible to ensure hardware resource cross thread access restrictions.</param>
        /// <returns><see langword="true"/> if operation is successful; otherwise, <see langword="false"/>.</returns>
        public bool StartAsynchroniousRender(MetaphysisLayer layer, int sizeX, int sizeY, double pointDensity, Dispatcher dispatcher)
        {
            return StartAsynchroniousRender(layer, sizeX, sizeY, pointDensity, dispatcher, DefaultThreadCount);
        }

        /// <summary>
        /// Starts rendering the flame layer.
        /// </summary>
        /// <param name="layer">The flame layer to render</param>
        /// <param name="sizeX">Horizontal size</param>
        /// <param name="sizeY">Vertical size</param>
        /// <param name="pointDensity">Points per pixel count. Specify 0 to determine automatically.</param>
        /// <param name="dispatcher">The calling dispatcher. By using dispatcher it's possible to ensure hardware resource cross thread access restrictions.</param>
        /// <param name="numThreads">Specifies total count of threads to use to speed up rendering</param>
        /// <returns><see langword="true"/> if operation is successful; otherwise, <see langword="false"/>.</returns>
        public bool StartAsynchroniousRender(MetaphysisLayer layer, int sizeX, int sizeY, double pointDensity, Dispatcher dispatcher, int numThreads)
        {
            //end any asynchronious renders.
            if (_isRenderingFlag)
                StopAsynchroniousRender();
            while (_isRenderingFlag)
                Thread.Sleep(100);

            _currentLayer = layer;
            _threadDispatcher = dispatcher;
            _isRenderingFlag = true;
            _suppressEventsFlag = false;
            // Thread numbers index the progress arrays, which are sized to the thread count here.
            _numThreadsAssigned = NumThreadsAssigned = numThreads;
            _progressValues = new double[numThreads];
            _progressComplete = new bool[numThreads];

            InitializeBuffers(sizeX, sizeY);
            if (_currentFrameBitmapBuffer == null)
            {
                _isRenderingFlag = false;
                return false; //unable to allocate buffers
            }
            
            CreateChaosTables();
            if (pointDensity == 0)
                _actualDensity = _currentLayer.Flame.Quality;
            else
                _actualDensity = pointDensity;

            _scale = WorkingScale(sizeX);

            _maxIterations = WorkingIterations();

            //start render
            if (_currentLayer == null)
                return false;


            lock (typeof(ManagedRenderer))
                BusyInstances++;

            Thread[] threads = new Thread[_numThreadsAssigned];
            for (int i = 0; i < _numThreadsAssigned; i++)
            {
                threads[i] = new Thread(RenderThreadRunner);
                RenderThreadInfo rti = new RenderThreadInfo() { ThreadNum = i, IsSync = false };

                threads[i].Priority = ThreadPriority.Lowest;
                threads[i].Start(rti);
            }

            //statistics thread
            Thread dispThread = new Thread(() =>
            {
                SystemStopwatch sw = new SystemStopwatch();
                sw.SetStartingTime();
                while (_isRenderingFlag)
                {
                    if (sw.IsOneSecondElapsed)
                    {
                        _lastIPS = _currentIPS;
                        _averageIPS = (_lastIPS + _currentIPS) / 2;
                        _currentIPS = 0;
                        sw.SetStartingTime();
                        AsynchroniousRenderingProgress = (double)_iterationsDone / (double)_maxIterations;

                        if (_lastIPS != 0)
                            TimeRemaining = TimeSpan.FromSeconds(Math.Abs(Math.Round((_maxIterations - AsynchroniousRenderingProgress * _maxIterations) / _lastIPS)));

                        if (_threadDispatcher != null)
                            _threadDispatcher.Invoke(new OnProgressCallback(RaiseOnProgress), this, AsynchroniousRenderingProgress);
                    }
                    Thread.Sleep(100);

                }
                sw = null;
                return;
            });
            dispThread.Start();
            return true;
        }

        /// <summary>
        /// Stops any asynchronous rendering in process and suppresses further events. Calls <see cref="StopAsynchroniousRender"/> internally.
        /// </summary>
        public void Abort()
        {
            // Events are suppressed first, so the stop that follows raises no OnComplete and skips
            // sampling.
            _suppressEventsFlag = true;
            StopAsynchroniousRender();
        }

        /// <summary>
        /// Stops any asynchronous rendering in process.
        /// </summary>
        public void StopAsynchroniousRender()
        {
            // This only sets a flag. The workers notice it on their next iteration, so the render
            // ends some time after this returns.
            if (_isRenderingFlag)
                _isStoppedFlag = true;
        }

        /// <summary>
        /// Gets or sets a value that indicates whether asynchronous rendering is paused.
        /// </summary>
        public bool IsAsynchroniousRenderSuspended
        {
            get
            {
                return _isSuspendedFlag;
            }
            set
            {
                // The pause flag can only be changed while a render is running.
                if (_isRenderingFlag == true)
                    _isSuspendedFlag = value;
            }
        }

        /// <summary>
        /// Gets a value that indicates whether rendering is in progress.
        /// </summary>
        public bool IsAsynchroniousRenderingInProgress
        {
            get
            {
                return _isRenderingFlag;
            }
        }

        /// <summary>
        /// Gets the rendering progress, ranging from 0.0 to 1.0.
        /// </summary>
        public double AsynchroniousRenderingProgress { get; private set; }

        /// <summary>
        /// Gets total iterations per second count
        /// </summary>
        public uint CurrentIterationsPerSecond
        {
            get { return _lastIPS; }
        }

        /// <summary>
        /// Gets average iterations per second count
        /// </summary>
        public uint AverageIterationsPerSecond
        {
            get { return _averageIPS; }
        }

        /// <summary>
        /// Gets estimated time remaining
        /// </summary>
        public TimeSpan TimeRemaining { get; private set; }

        /// <summary>
        /// Gets total number of threads assigned
        /// </summary>
        public int NumThreadsAssigned { get; private set; }

        #endregion

        /// <summary>
        /// Gets the rendered density value.
        /// </summary>
        /// <remarks>The return value may differs from requested one in cases when requested density value is zero. In this 
        /// case the density is determined depending on quality of the <see cref="MetaphysisFlame"/>.</remarks>
        public double ActualDensity
        {
            get
            {
                return _actualDensity;
            }
        }

        /// <summary>
        /// Gets estimated density if rendered in the current configuration.
        /// </summary>
        /// <returns></returns>
        public double WorkingDensity()
        {
            double sizeX = ((Point)_currentLayer.Flame.InvokePropertyDescriptorGet(MetaphysisFlame.SizeProperty, _threadDispatcher)).X;
            double scalingFactor = _bufferSize.u / sizeX; //taking into the account scaling lowered the rendering dimentions to fit into the window
            // Points plotted per buffer cell, corrected by the ratio of buffer width to the
            // flame's width. The 20 unplotted warm-up iterations are subtracted.
            return (_iterationsDone - 20.0) / (_bufferSize.u * _bufferSize.v * scalingFactor);
        }

        /// <summary>
        /// Gets estimated iterations count if rendered in the current configuration.
        /// </summary>
        /// <returns></returns>
        public uint WorkingIterations()
        {
            double sizeX = ((Point)_currentLayer.Flame.InvokePropertyDescriptorGet(MetaphysisFlame.SizeProperty, _threadDispatcher)).X;
            double scalingFactor = _bufferSize.u / sizeX; //taking into the account scaling lowered the rendering dimentions to fit into the window
            // Target iteration count. For example, density 5 on a 256x256 buffer with scaling 1
            // gives 5 * 65536 + 20 = 327,700, doubled to 655,400.
            return 2 * (uint)((_actualDensity * scalingFactor * (double)(_bufferSize.u * _bufferSize.v) + 20));
        }

        /// <summary>
        /// Calculates the 'scale' value to use in rendering. 
        /// </summary>
        /// <param name="sizeX">Horizontal size of the target rendering surface.</param>
        /// <returns>The 'scale' value to use in rendering.</returns>
        /// <remarks>The scale parameter is what determines how much of the flame will fit 
        /// into the image. The actual scale used is ub-/scaled by the size (pixel)/(br-br) factor, this makes scale
        /// size independent, inorder to compensate for the fact that the larger the image the more of the flame fits in.
        /// This also makes the size of the toplevel flame not matter when trying to determine the proper scale value.</remarks>
        public double WorkingScale(double sizeX)
        {
            double scale = (double)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.ScaleProperty, _threadDispatcher);
            // Scale is a percentage of the target width. For example, scale 25 at width 800 gives
            // 200.
            return ((scale / 100) * sizeX);
        }

        /// <summary>
        /// Gets the image that was rendered during last rendering process (synchronous or asynchronous).
        /// </summary>
        /// <remarks>Use this property to save resulting image to file or move it elsewhere, if needed.</remarks>
        public BitmapSource LastFullRenderOutput
        {
            get
            {
                return _lastFullFrameBitmap;
            }
        }

        /// <summary>
        /// Gets the image that was rendered during last rendering process (synchronous or asynchronous).
        /// </summary>
        /// <remarks>Use this property to access output image pixel buffer. It is used for internal operations.</remarks>
        public byte[] LastFullRenderOutputPixels
        {
            get
            {
                return _lastFullFrameBitmapPixels;
            }
        }

        /// <summary>
        /// Saves the last full rendered image to file in specified format.
        /// </summary>
        /// <param name="targetFile">The full path to target file to save image in.</param>
        /// <remarks>By default the method checks the file extension to determine output format. Supported extensions are: .bmp, .png, .jpg.</remarks>
        public void SaveLastFullRenderOutputToFile(string targetFile)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(targetFile);
            string extension = fi.Extension;
            // The extension is matched without its dot and ignoring case. Unknown extensions are
            // saved as BMP.
            if (extension.StartsWith("."))
                extension = extension.Substring(1);
            
            ImageFormat encoder;
            switch (extension.ToLower())
            {
                case "jpeg":
                case "jpg":
                    encoder = ImageFormat.Jpeg;
                    break;
                case "bmp":
                    encoder = ImageFormat.Bmp;
                    break;
                case "png":
                    encoder = ImageFormat.Png;
                    break;
                default:
                    encoder = ImageFormat.Bmp;
                    break;
            }

            Bitmap layerBitmap = null;

            //:HACK: This may break in future versions of WPF
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                // The WPF bitmap is converted to a GDI+ bitmap by encoding it as BMP in memory.
                var bm = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                bm.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(LastFullRenderOutput as WriteableBitmap));
                bm.Save(ms);
                // GDI+ reads a bitmap's stream lazily, so a copy is kept before the stream closes.
                using (Bitmap streamBitmap = new Bitmap(ms))
                    layerBitmap = new Bitmap(streamBitmap);
            }

            // JPEG and BMP output is drawn over the layer's background colour in 24 bits, which
            // drops the alpha channel. PNG keeps the unflattened bitmap with its alpha.
            Bitmap fixedBitmap = new Bitmap(layerBitmap.Width, layerBitmap.Height, PixelFormat.Format24bppRgb);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(fixedBitmap);
            var color = _lastFullFrameLayer.Background;
            System.Drawing.Brush brush = new SolidBrush(System.Drawing.Color.FromArgb(color.R, color.G, color.B));
            g.FillRectangle(brush, new Rectangle(0, 0, layerBitmap.Width, layerBitmap.Height));
                        
            g.DrawImage(layerBitmap, 0, 0);

            if (encoder != ImageFormat.Png)
                fixedBitmap.Save(targetFile, encoder);
            else
                layerBitmap.Save(targetFile, encoder);

            g.Dispose();
            fixedBitmap.Dispose();
            brush.Dispose();
            layerBitmap.Dispose();
            g = null;
            fixedBitmap = null;
            brush = null;
            layerBitmap = null;
        }

        private void InitializeBuffers(int width, int height)
        {
            // A leftover bitmap means the previous render has not been finalized, so the call
            // throws.
            if (_currentFrameBitmap != null)
            {
                _currentFrameBitmap = null;
                throw new InvalidOperationException("Renderer is already assigned");
            }
            
            // The accumulation buffer is the frame size times the oversample factor. For example,
            // oversample 2 at 640x480 gives a 1280x960 buffer of Vector4 cells.
            int bufferWidth = (int)_currentLayer.Flame.InvokePropertyDescriptorGet(MetaphysisFlame.OversampleProperty, _threadDispatcher) * width;
            int bufferHeight = (int)_currentLayer.Flame.InvokePropertyDescriptorGet(MetaphysisFlame.OversampleProperty, _threadDispatcher) * height;
            _layerName = (string)_currentLayer.Flame.InvokePropertyDescriptorGet(MetaphysisFlame.NameProperty, _threadDispatcher) + "\\" + (string)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.NameProperty, _threadDispatcher);

            _bufferSize.u = bufferWidth;
            _bufferSize.v = bufferHeight;
            _frameSize = new Vector2(width, height);
            try
            {
                //cross thread operation
                if (_threadDispatcher == null)
                    CreateBuffers();
                else
                    _threadDispatcher.Invoke(new ActionDelegate(CreateBuffers));
                // If any allocation throws, the user is shown an out-of-memory message and the
                // buffer is left null.
                _currentFrameBitmapBuffer = new Vector4[(int)_bufferSize.u * (int)_bufferSize.v];
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Not enough memory", "Metaphysis", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                _currentFrameBitmapBuffer = null;

            }
        }
        
        private void SampleBuffersToBitmap()
        {
            if (_currentFrameBitmapSampledBuffer == null || _currentFrameBitmap == null || _currentFrameBitmapBuffer == null || _currentLayer == null)
                return;
            double gamma = (double)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.GammaProperty, _threadDispatcher);
            double gammaTreshold = (double)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.GammaTresholdProperty, _threadDispatcher);
            double zoom =  (double)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.ZoomProperty, _threadDispatcher);
            double vibrancy =  (double)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.VibrancyProperty, _threadDispatcher);
            double brightness = (double)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.BrightnessProperty, _threadDispatcher);
            double filterSize =  (double)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.FilterProperty, _threadDispatcher);
            int oversample =  (int)_currentLayer.Flame.InvokePropertyDescriptorGet(MetaphysisFlame.OversampleProperty, _threadDispatcher);
            var kernel = (Data.SamplerKernels.SamplerKernelBase)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.SamplerKernelProperty, _threadDispatcher);
            ImageSampler sampler = new ImageSampler(_currentFrameBitmapBuffer, _bufferSize, _frameSize, _actualDensity, oversample, filterSize, kernel);

            if (_threadDispatcher == null)
                sampler.SampleToPixels(ref _currentFrameBitmapSampledBuffer, gamma, gammaTreshold, Math.Pow(2, zoom), _scale, vibrancy, brightness);
            if (_threadDispatcher != null)
                _threadDispatcher.Invoke(new ActionDelegate(delegate
                {
                    // Sampling runs on the dispatcher thread into a fresh array, which then
                    // replaces the old sampled buffer.
                    byte[] buf = new byte[_currentFrameBitmapSampledBuffer.Length];
                    sampler.SampleToPixels(ref buf, gamma, gammaTreshold, Math.Pow(2, zoom), _scale, vibrancy, brightness);
                    _currentFrameBitmapSampledBuffer = buf;
                }));

            System.Windows.Int32Rect r = new System.Windows.Int32Rect(0, 0, (int)_frameSize.u, (int)_frameSize.v);
            byte[] buf1 = _currentFrameBitmapSampledBuffer;
            int stride = (int)_frameSize.u * 4;
            int offset = 0;
            // A separate copy of the pixels is kept, which is what LastFullRenderOutputPixels
            // returns and what previews compose.
            _lastFullFrameBitmapPixels = new byte[buf1.Length];
            buf1.CopyTo(_lastFullFrameBitmapPixels, 0);
            if (_threadDispatcher == null)
                _currentFrameBitmap.WritePixels(r, buf1, stride, offset);
            //cross thread operation
            if (_threadDispatcher != null)
            {
                _threadDispatcher.Invoke(new ActionDelegate(delegate
                {
                    _currentFrameBitmap.WritePixels(r, buf1, stride, offset);
                }));
            }
            // The accumulation buffer is released once it has been sampled. Sampling returns early
            // on a later call.
            _currentFrameBitmapBuffer = null;
        }

        private void RenderThreadRunner(object rti)
        {
            Random random;
            // Seeds each thread's generator from the clock and its thread number inside a shared
            // lock, so threads started within one tick still differ.
            lock ("newrandom")
            {
                DateTime now = DateTime.Now;
                random = new Random((int)now.Ticks + ((RenderThreadInfo)rti).ThreadNum);
            }

            RenderThreadInfo rinfo = (RenderThreadInfo)rti;
            int threadNum = rinfo.ThreadNum;
            bool isSync = rinfo.IsSync;
            double[,] coefs;
            double[,] postCoefs;
            double[] finalCoefs;
            double[] finalPostCoefs;
            double[] transformColors;
            double[] symmetry;
            int[] numvars;
            CalculationCallback[,] varnumProc;
            int finalVariationsCount;
            CalculationCallback[] finalvarnumProc;
            double[,] finalPreVars;
            double[] cprob;
            double[] prob;
            int colorCount;
            byte[,] colors;
            double colorShift;
            SystemStopwatch sw = new SystemStopwatch();

            //do not proceed with rendering if no data defined;
            if (!StatusValidForRendering())
            {
                // Even with nothing to render, completion is reported so that finalization runs
                // and BusyInstances is decremented.
                if (isSync)
                    OnAllThreadsComplete();
                else
                    OnThreadComplete(threadNum);
                return;
            }
            LoadFlameDataIntoMemory(out coefs, out postCoefs, out finalCoefs, out finalPostCoefs, out transformColors, out symmetry, out numvars, out varnumProc, out finalVariationsCount, out finalvarnumProc, out finalPreVars, out cprob, out prob, out colorCount, out colors, out colorShift);

            double zoom = (double)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.ZoomProperty, _threadDispatcher);
            double rotate = (double)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.RotateProperty, _threadDispatcher);
            Point center = (Point)_currentLayer.InvokePropertyDescriptorGet(MetaphysisLayer.CenterProperty, _threadDispatcher);
            int cw = (int)_bufferSize.u;
            int ch = (int)_bufferSize.v;

            // Zoom is a power of two, so zoom 1 doubles the magnification and zoom -1 halves it.
            double zoomFactor = Math.Pow(2, zoom);
            // Rotation is given in degrees and applied with its sign reversed. Center Y is negated
            // below as well.
            double angle = -rotate * Math.PI / 180.0;
            // Half the visible width in flame units, which shrinks as scale or zoom grows.
            double left = _frameSize.u / (_scale * zoomFactor);
            double top = _frameSize.v / (_scale * zoomFactor);
            double sinv = Math.Sin(angle);
            double cosv = Math.Cos(angle);
            double cenx = center.X;
            double ceny = -center.Y;

            // Each thread takes an equal share of the total. For example, 1,600,000 iterations on
            // 16 threads gives 100,000 per thread. A synchronous render runs the whole total on
            // one thread.
            uint loopcount = (uint)((double)_maxIterations / (isSync ? 1 : (double)_numThreadsAssigned));

            //start measuring
            sw.SetStartingTime();
            _lastIPS = _averageIPS = 0;
            MetaphysisLog.Log(MessageImportance.Verbose, _layerName + ": Managed rendering thread #" + threadNum + " enters calculation loop until it calculated " + loopcount + " points");
            RaiseOnBegin(this);
            double r = random.NextDouble() * 2 - 1;
            double u = random.NextDouble() * 2 - 1;
            double x = new Random().NextDouble() * 2 - 1;
            double y = new Random().NextDouble() * 2 - 1;
            double t = random.NextDouble();
            int previousTransform = 0;
            //original algorithm.
            
            for (uint i = 0; i < loopcount; i++)
            {
                double vx = 0;
                double vy = 0;

                //suspend loop
                while (_isSuspendedFlag) 
                {
                    //stop adding points if needed
                    if (_isStoppedFlag)
                        break;
                    Thread.Sleep(100);
                }
                //stop adding points if needed
                if (_isStoppedFlag)
                {
                    if (isSync)
                        OnAllThreadsComplete();
                    else
                        OnThreadComplete(threadNum);
                    return;
                }

                //choose random transform
                int tableSlot = random.Next(0, _chaosTableSize - 1);
                // previousTransform holds the transform used in the previous iteration, so the next
                // transform is drawn from that transform's table. The first draw uses transform 0's
                // table.
                int transformIndex = _currentLayer.Transforms[previousTransform].ChaosTable[tableSlot];
                // A transform whose weighted targets sum to zero has -1 in its table: the chain
                // starts over from transform 0's table.
                if (transformIndex < 0)
                {
                    previousTransform = 0;
                    continue;
                }
                r = coefs[transformIndex, 0] * x + coefs[transformIndex, 1] * y + coefs[transformIndex, 2];
                u = coefs[transformIndex, 3] * x + coefs[transformIndex, 4] * y + coefs[transformIndex, 5];
                
                for (int f = 0; f < numvars[transformIndex]; f++)
                    varnumProc[transformIndex, f](r, u, ref vx, ref vy);

                //apply the final transform; its variations replace the point
                double finalX = finalVariationsCount > 0 ? 0 : vx;
                double finalY = finalVariationsCount > 0 ? 0 : vy;
                double fx = finalCoefs[0] * vx + finalCoefs[1] * vy + finalCoefs[2];
                double fy = finalCoefs[3] * vx + finalCoefs[4] * vy + finalCoefs[5];
                for (int l = 0; l < finalVariationsCount; l++)
                    finalvarnumProc[l](fx, fy, ref finalX, ref finalY);

                double px = finalPostCoefs[0] * finalX + finalPostCoefs[1] * finalY + finalPostCoefs[2];
                double py = finalPostCoefs[3] * finalX + finalPostCoefs[4] * finalY + finalPostCoefs[5];

                //map colors
                double current_col = transformColors[transformIndex] + colorShift;
                if (current_col > 1)
                    current_col -= 1.0;

                x = px * postCoefs[transformIndex, 0] + py * postCoefs[transformIndex, 1] + postCoefs[transformIndex, 2];
                y = px * postCoefs[transformIndex, 3] + py * postCoefs[transformIndex, 4] + postCoefs[transformIndex, 5];
                // With symmetry 0, the new colour is the average of the transform colour and the
                // previous t. With symmetry 1, t stays unchanged.
                t = (1.0 - symmetry[transformIndex]) * 0.5 * (current_col + t) + symmetry[transformIndex] * t;

                //calculate point
                double dx = x - cenx;
                double dy = y - ceny;

                double xf = cosv * dx - sinv * dy;
                double yf = sinv * dx + cosv * dy;

                //take into account size of the target bitmap
                int xi = (int)(((double)cw * (xf + left)) / (2.0 * left));
                int yi = (int)(((double)ch * (yf + top)) / (2.0 * top));

                //calculate final index
                int bufferIndex = (ch - yi - 1) * cw + xi;

                //final color of the point
                int colorIndex = (int)Math.Max(0, Math.Min(Math.Floor(t * (double)colorCount), 255));

                //prob. check
                if ((xi >= 0) && (xi < cw) && (yi >= 0) && (yi < ch) && (i >= 20) && (random.NextDouble() < prob[transformIndex]))
                {
                    // All worker threads add into the same accumulation buffer, so each pixel
                    // update is done under this lock.
                    lock (_currentFrameBitmapBuffer)
                    {
                        // Each cell sums the palette's three channel bytes into w, x and y, and
                        // counts hits in z.
                        _currentFrameBitmapBuffer[bufferIndex].w += colors[colorIndex, 0];
                        _currentFrameBitmapBuffer[bufferIndex].x += colors[colorIndex, 1];
                        _currentFrameBitmapBuffer[bufferIndex].y += colors[colorIndex, 2];
                        _currentFrameBitmapBuffer[bufferIndex].z++;
                    }
                }

                previousTransform = transformIndex;
                
                // The iteration counters are shared with the statistics thread and the density
                // estimate, so they are updated under a lock.
                lock (this)
                {
                    _currentIPS++;
                    _iterationsDone++;
                }
            }

            if (isSync)
                OnAllThreadsComplete();
            else
                OnThreadComplete(threadNum);
        }
        #endregion

        /// <summary>
        /// Gets or sets a value to store anything in runtime.
        /// </summary>
        public int Tag { get; set; }

        #region Miscellaneous
        /// <summary>
        /// Creates an image that looks like thumbnail representation of specified flame.
        /// </summary>
        /// <param name="flame">The input flame.</param>
        /// <param name="dispatcher">The calling dispatcher. By using dispatcher it's possible to ensure hardware resource cross thread access restrictions.</param>
        /// <returns>Image that looks like thumbnail representation of specified flame.</returns>
        public static BitmapSource CreateThumbnailOf(MetaphysisFlame flame, Dispatcher dispatcher)
        {
            // A thumbnail is a 128x128 preview at density 5.
            return CreatePreviewOf(flame, dispatcher, 128, 128, 5);
        }

        /// <summary>
        /// Creates an image that looks like preview of the specified flame in specified size.
        /// </summary>
        /// <param name="flame">The input flame.</param>
        /// <param name="dispatcher">The calling dispatcher. By using dispatcher it's possible to ensure hardware resource cross thread access restrictions.</param>
        /// <param name="sizeX">Horizontal size</param>
        /// <param name="sizeY">Vertical size</param>
        /// <param name="quality">Quality</param>
        /// <returns>Image that looks like preview of the specified flame in specified size.</returns>
        public static BitmapSource CreatePreviewOf(MetaphysisFlame flame, Dispatcher dispatcher, int sizeX, int sizeY, double quality)
        {
            ManagedRenderer renderer = new ManagedRenderer();
            BitmapSource thumbnail = null;
            List<byte[]> buffers = new List<byte[]>();
            List<ComposeData> cdatas = new List<ComposeData>();
            foreach (MetaphysisLayer layer in flame.Layers)
            {
                // The layers are rendered one after another on the same renderer. This works
                // because finalization clears all state between layers.
                renderer.RenderSynchronious(layer, sizeX, sizeY, quality, dispatcher);
                var pixels = renderer.LastFullRenderOutputPixels;
                var compData = (ComposeData)layer.InvokePropertyDescriptorGet(MetaphysisLayer.ComposeDataProperty, dispatcher);
                buffers.Add(pixels);
                cdatas.Add(compData);
            }    
            
            //compose
            //cross thread operation
            dispatcher.Invoke(new ActionDelegate(() =>
                                                     {
                                                         var composer = new LayerComposer(new Vector2(sizeX, sizeY), buffers, cdatas, flame.PivotBackground);
                                                         thumbnail = composer.Compose();
                                                     }));            
            return thumbnail;
        }

        #endregion
    }
}
