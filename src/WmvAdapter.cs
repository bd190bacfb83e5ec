/*
 * Decodes a video file through a DirectShow graph of source filter, sample grabber and null
 * renderer, and writes each decoded frame to the output folder as a numbered BMP file. The
 * constructor builds the graph, forces the grabber to RGB24 and records the negotiated frame size
 * that BufferCB needs. Start runs the graph with no reference clock, and WaitUntilDone blocks
 * until the stream ends. Dispose or the finalizer stops and releases the graph.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using DirectShowLib;
using HDE.Platform.Logging;

namespace SplitWmvToBmps
{
    /// <summary>
    /// This class can generate all image frames in file.
    /// </summary>
    class WmvAdapter : ISampleGrabberCB, IDisposable
    {
        /// <summary>
        /// WaitForCompletion returns this HRESULT when its timeout runs out before the stream
        /// finishes, and WaitUntilDone keeps polling while it sees it.
        /// </summary>
        private const int EAbort = unchecked((int)0x80004004);

        private IFilterGraph2 _filterGraph;
        private IMediaControl _mediaCtrl;
        private IMediaEvent _mediaEvent;
        private int _width;
        private int _height;
        private readonly string _outFolder;
        /// <summary>
        /// Names the output files. It starts at 0 and grows by one per frame written, so the files
        /// come out in frame order.
        /// </summary>
        private int _frameId;
        private readonly LogBase _log;

        /// <summary>
        /// If any setup step throws, the partly built graph is stopped and released before the
        /// exception is passed on.
        /// </summary>
        public WmvAdapter(LogBase log, string file, string outFolder)
        {
            _outFolder = outFolder;
            _log = log;
            try
            {
                SetupGraph(file);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        ~WmvAdapter()
        {
            CloseInterfaces();
        }

        public bool GrayScale { get; set; }

        #region IDisposable Members

        public void Dispose()
        {
            CloseInterfaces();
        }

        #endregion

        public void Start()
        {
            int hr = _mediaCtrl.Run();
            DsError.ThrowExceptionForHR(hr);
        }

        public void WaitUntilDone()
        {
            int hr;
            do
            {
                EventCode evCode;
                // Each call waits at most 100 ms. A timeout yields EAbort and the loop waits
                // again, while any other failure is thrown after the loop.
                hr = _mediaEvent.WaitForCompletion(100, out evCode);
            } while (hr == EAbort);
            DsError.ThrowExceptionForHR(hr);
        }

        private void SetupGraph(string file)
        {
            ISampleGrabber sampGrabber = null;
            IBaseFilter sourceFilter = null;
            IBaseFilter grabberFilter = null;
            IBaseFilter rendererFilter = null;
            _filterGraph = new FilterGraph() as IFilterGraph2;
            _mediaCtrl = _filterGraph as IMediaControl;
            _mediaEvent = _filterGraph as IMediaEvent;
            var mediaFilter = _filterGraph as IMediaFilter;

            try
            {
                int hr = _filterGraph.AddSourceFilter(file, "Ds.NET FileFilter", out sourceFilter);
                DsError.ThrowExceptionForHR(hr);

                sampGrabber = new SampleGrabber() as ISampleGrabber;
                grabberFilter = sampGrabber as IBaseFilter;
                // The media type must be set before the grabber is connected, so that Connect
                // negotiates RGB24 from the source and adds a decoder or converter as needed.
                ConfigureSampleGrabber(sampGrabber);
                hr = _filterGraph.AddFilter(grabberFilter, "Ds.NET Grabber");
                DsError.ThrowExceptionForHR(hr);

                var pinOut = DsFindPin.ByDirection(sourceFilter, PinDirection.Output, 0);
                var pinIn = DsFindPin.ByDirection(grabberFilter, PinDirection.Input, 0);
                hr = _filterGraph.Connect(pinOut, pinIn);
                DsError.ThrowExceptionForHR(hr);

                rendererFilter = new NullRenderer() as IBaseFilter;
                hr = _filterGraph.AddFilter(rendererFilter, "Null renderer");
                DsError.ThrowExceptionForHR(hr);
                pinOut = DsFindPin.ByDirection(grabberFilter, PinDirection.Output, 0);
                pinIn = DsFindPin.ByDirection(rendererFilter, PinDirection.Input, 0);
                hr = _filterGraph.Connect(pinOut, pinIn);
                DsError.ThrowExceptionForHR(hr);
                // Without a reference clock the graph pushes samples as fast as they decode
                // instead of at playback speed.
                hr = mediaFilter.SetSyncSource(null);
                DsError.ThrowExceptionForHR(hr);

                SaveSizeInfo(sampGrabber);
            }
            finally
            {
                // These local references are released on both success and failure, and the graph
                // keeps its own references to the filters it was given.
                if (sourceFilter != null)
                {
                    Marshal.ReleaseComObject(sourceFilter);
                }
                if (sampGrabber != null)
                {
                    Marshal.ReleaseComObject(sampGrabber);
                }
                if (rendererFilter != null)
                {
                    Marshal.ReleaseComObject(rendererFilter);
                }
                GC.Collect();
            }
        }

        /// <summary>
        /// Read and store the properties
        /// </summary>
        private void SaveSizeInfo(ISampleGrabber sampGrabber)
        {
            var mediaType = new AMMediaType();

            // Get the media type from the SampleGrabber
            int hr = sampGrabber.GetConnectedMediaType(mediaType);
            DsError.ThrowExceptionForHR(hr);

            // Only a VIDEOINFOHEADER format is understood. Any other format block, or none, stops
            // setup with an exception.
            if ((mediaType.formatType != FormatType.VideoInfo) || (mediaType.formatPtr == IntPtr.Zero))
            {
                throw new NotSupportedException("Unknown Grabber Media Format");
            }

            // Grab the size info
            var videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
            _width = videoInfoHeader.BmiHeader.Width;
            _height = videoInfoHeader.BmiHeader.Height;

            DsUtils.FreeAMMediaType(mediaType);
            GC.Collect();
        }

        /// <summary>
        /// Set the options on the sample grabber
        /// </summary>
        private void ConfigureSampleGrabber(ISampleGrabber sampGrabber)
        {
            // Only the major type, subtype and format type are set, so any frame size is accepted
            // as long as it is 24-bit RGB video.
            var mediaType = new AMMediaType
            {
                majorType = MediaType.Video,
                subType = MediaSubType.RGB24,
                formatType = FormatType.VideoInfo
            };
            int hr = sampGrabber.SetMediaType(mediaType);
            DsError.ThrowExceptionForHR(hr);

            DsUtils.FreeAMMediaType(mediaType);
            GC.Collect();

            // Mode 1 makes the grabber call BufferCB with a pointer to the frame data rather than
            // SampleCB.
            hr = sampGrabber.SetCallback(this, 1);
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Stops the graph first, then releases it. Both fields are nulled so that a later call,
        /// such as the finalizer after Dispose, skips them, and a failing Stop is only logged.
        /// </summary>
        private void CloseInterfaces()
        {
            try
            {
                if (_mediaCtrl != null)
                {
                    _mediaCtrl.Stop();
                    _mediaCtrl = null;
                }
            }
            catch (Exception ex)
            {
                _log.WriteLine(LoggingEvent.Exception, ex.ToString());
            }

            if (_filterGraph != null)
            {
                Marshal.ReleaseComObject(_filterGraph);
                _filterGraph = null;
            }

            GC.Collect();
        }

        #region ISampleGrabberCB Members

        int ISampleGrabberCB.SampleCB(double sampleTime, IMediaSample pSample)
        {
            Marshal.ReleaseComObject(pSample);
            return 0;
        }

        private static String GetOutputFile(string outFolder, int frameId)
        {
            // Pads the counter to ten digits, so frame 42 becomes 0000000042.bmp and the names
            // sort in frame order.
            return Path.Combine(outFolder, string.Format("{0:0000000000}.bmp", frameId));
        }

        /// <summary>
        /// Process the frame.
        /// </summary>
        /// <param name="pBuffer">points to your memory buffer that contains the video sample.
        ///     For uncompressed RGB data from ISampleGrabber pBuffer points to the first pixel
        ///     in the image, not the beginning of the memory block.
        /// </param>
        int ISampleGrabberCB.BufferCB(double sampleTime, IntPtr pBuffer, int bufferLen)
        {
            // The frame is copied row by row into a bitmap that owns its memory, since libgdiplus
            // misreads a 24 bpp bitmap built over an outside buffer. Each row of the buffer is
            // taken as Width * 3 bytes with no padding.
            using (var image = new Bitmap(_width, _height, PixelFormat.Format24bppRgb))
            {
                BitmapData imageData = image.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < _height; y++)
                {
                    unsafe
                    {
                        // Row y starts at y * Width * 3 in the buffer and at y * Stride in the
                        // bitmap. For a width of 642, that is 1926 source bytes against a stride
                        // of 1928, rounded up to a multiple of four.
                        Buffer.MemoryCopy((byte*)pBuffer + (y * _width * 3), (byte*)imageData.Scan0 + (y * imageData.Stride), imageData.Stride, _width * 3);
                    }
                }
                image.UnlockBits(imageData);
                // RGB24 frames arrive bottom-up. A half turn plus a horizontal flip equals a
                // vertical flip, which puts the top row first.
                image.RotateFlip(RotateFlipType.Rotate180FlipX);
                if (GrayScale)
                {
                    // The gray copy is made from the already flipped image, so both outputs share
                    // the same orientation and file name.
                    ImageHelper.MakeGrayscale(image).Save(GetOutputFile(_outFolder, _frameId), ImageFormat.Bmp);
                }
                else
                {
                    image.Save(GetOutputFile(_outFolder, _frameId), ImageFormat.Bmp);
                }
                _frameId++;
            }
            return 0;
        }

        #endregion
    }
}
