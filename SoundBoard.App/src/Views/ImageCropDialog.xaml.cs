/*
 * A WPF dialog that loads an image file, lets the user pan and zoom it behind a crop frame, and
 * saves the framed region as a JPEG in a destination folder. On load, the purpose sets the frame's
 * aspect ratio (fixed 16:9 for Cover, selectable otherwise), and the layout is reset so the image
 * just covers the frame. Dragging changes the offsets _left/_top, and the slider or mouse wheel
 * changes the zoom. ApplyImageLayout clamps both so the image keeps covering the frame. Apply maps
 * the frame back to source pixels, crops and rescales, writes a new file and exposes its path
 * through CroppedImagePath.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SoundBoard.App.Helpers;
using SoundBoard.App.Services;

namespace SoundBoard.App.Views
{
    public partial class ImageCropDialog : Window
    {
        /// <summary>
        /// Bounds of the on-screen crop frame; SetCropAspectRatio fits the chosen ratio inside
        /// 640x420.
        /// </summary>
        private const double MaxPreviewWidth = 640;
        private const double MaxPreviewHeight = 420;
        /// <summary>
        /// Cover output is always exactly 320x180, whatever the crop's pixel size.
        /// </summary>
        private const int CoverOutputWidth = 320;
        private const int CoverOutputHeight = 180;
        /// <summary>
        /// Upper bound for non-Cover output; smaller crops keep their size and are never upscaled.
        /// </summary>
        private const int MediaImageMaxWidth = 1920;
        private const int MediaImageMaxHeight = 1080;
        private readonly string _sourcePath;
        private readonly string _destinationFolder;
        private readonly ImageCropPurpose _purpose;
        private BitmapSource? _sourceBitmap;
        private double _cropWidth = 640;
        private double _cropHeight = 360;
        /// <summary>
        /// Displayed image size at zoom 1, scaled so the image just covers the frame.
        /// </summary>
        private double _baseWidth;
        private double _baseHeight;
        /// <summary>
        /// Offset of the image's top-left corner inside the crop canvas, in display units; it is
        /// zero or negative while the image covers the frame.
        /// </summary>
        private double _left;
        private double _top;
        private Point _lastDragPoint;
        private bool _isDragging;

        /// <summary>
        /// Stays null unless Apply saved a file.
        /// </summary>
        public string? CroppedImagePath { get; private set; }

        public ImageCropDialog(string sourcePath, string destinationFolder, ImageCropPurpose purpose = ImageCropPurpose.Cover)
        {
            InitializeComponent();
            _sourcePath = sourcePath;
            _destinationFolder = destinationFolder;
            _purpose = purpose;
            // Loading waits for Loaded, so a failure can end the dialog through DialogResult.
            Loaded += ImageCropDialog_Loaded;
        }

        private void ImageCropDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _sourceBitmap = LoadBitmap(_sourcePath);
                SourceImage.Source = _sourceBitmap;
                // Must run before ResetCropLayout, which fits the image to the frame size set
                // here.
                ConfigurePurpose();
                ResetCropLayout();
            }
            catch (Exception ex)
            {
                DialogService.Error(DesktopText.Format("UI_Unable_to_open_image_0_a11d0a08", ex.Message), DesktopText.Get("UI_Image_crop_1e707090"), this);
                DialogResult = false;
            }
        }

        private static BitmapImage LoadBitmap(string path)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the file is not kept open; Freeze
            // makes the bitmap immutable.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // The path must be absolute; a relative one throws here and is reported by the Loaded
            // handler.
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        private void ConfigurePurpose()
        {
            if (_purpose == ImageCropPurpose.Cover)
            {
                DesktopText.Set(this, nameof(Title), DesktopText.Get("UI_Crop_cover_image_9fff6a29"));
                DesktopText.Set(HeaderText, nameof(TextBlock.Text), DesktopText.Get("UI_Crop_cover_b70ad691"));
                DesktopText.Set(HintText, nameof(TextBlock.Text), DesktopText.Get("UI_Drag_the_image_to_frame_b568e77a"));
                AspectRatioPanel.Visibility = Visibility.Collapsed;
                SetCropAspectRatio(16.0 / 9.0);
                return;
            }

            DesktopText.Set(this, nameof(Title), DesktopText.Get("UI_Crop_image_508ed9b9"));
            DesktopText.Set(HeaderText, nameof(TextBlock.Text), DesktopText.Get("UI_Crop_image_508ed9b9"));
            DesktopText.Set(HintText, nameof(TextBlock.Text), DesktopText.Get("UI_Choose_a_crop_mode_then_6e1dcdfc"));
            AspectRatioPanel.Visibility = Visibility.Visible;
            AspectRatioCombo.SelectedIndex = 0;
            SetCropAspectRatio(16.0 / 9.0);
        }

        /// <summary>
        /// Worked example: 16:9 gives 640 wide and 360 high, which fits; 4:3 gives 480 high, which
        /// is over 420, so the frame becomes 560x420. Only the frame, canvas and overlay change
        /// size; callers must reset the image layout afterwards.
        /// </summary>
        private void SetCropAspectRatio(double aspectRatio)
        {
            if (aspectRatio <= 0)
            {
                aspectRatio = 16.0 / 9.0;
            }

            var width = MaxPreviewWidth;
            var height = width / aspectRatio;
            if (height > MaxPreviewHeight)
            {
                height = MaxPreviewHeight;
                width = height * aspectRatio;
            }

            _cropWidth = Math.Round(width);
            _cropHeight = Math.Round(height);
            CropFrameBorder.Width = _cropWidth;
            CropFrameBorder.Height = _cropHeight;
            CropCanvas.Width = _cropWidth;
            CropCanvas.Height = _cropHeight;
            CropOverlayBorder.Width = _cropWidth;
            CropOverlayBorder.Height = _cropHeight;
        }

        private void ResetCropLayout()
        {
            if (_sourceBitmap == null)
            {
                return;
            }

            // The larger of the two ratios covers the frame. Example: a 1000x500 image in a
            // 640x360 frame gives a scale of max(0.64, 0.72) = 0.72, which displays 720x360,
            // centered at left -40 and top 0.
            var scale = Math.Max(_cropWidth / _sourceBitmap.PixelWidth, _cropHeight / _sourceBitmap.PixelHeight);
            _baseWidth = _sourceBitmap.PixelWidth * scale;
            _baseHeight = _sourceBitmap.PixelHeight * scale;
            _left = (_cropWidth - _baseWidth) / 2;
            _top = (_cropHeight - _baseHeight) / 2;
            if (ZoomSlider != null)
            {
                // Changing the value raises ZoomSlider_ValueChanged, which also lays the image
                // out.
                ZoomSlider.Value = 1;
            }
            ApplyImageLayout();
        }

        private void ApplyImageLayout()
        {
            var zoom = ZoomSlider?.Value ?? 1;
            var width = _baseWidth * zoom;
            var height = _baseHeight * zoom;
            // The allowed range [frame - width, 0] keeps the image edges at or beyond the frame
            // edges; for a 720 wide image in a 640 frame, _left stays within -80..0. If the image
            // is narrower than the frame, Clamp centers it.
            _left = Clamp(_left, _cropWidth - width, 0);
            _top = Clamp(_top, _cropHeight - height, 0);

            SourceImage.Width = width;
            SourceImage.Height = height;
            Canvas.SetLeft(SourceImage, _left);
            Canvas.SetTop(SourceImage, _top);
        }

        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_sourceBitmap == null)
            {
                return;
            }

            // Keeps the image point under the frame center fixed while zooming. Example: center
            // 320, _left -40, zoom 1 to 2 gives image point 360 and a new _left of 320 - 720 =
            // -400.
            var oldZoom = e.OldValue <= 0 ? 1 : e.OldValue;
            var centerX = _cropWidth / 2;
            var centerY = _cropHeight / 2;
            var imageCenterX = (centerX - _left) / oldZoom;
            var imageCenterY = (centerY - _top) / oldZoom;
            _left = centerX - imageCenterX * e.NewValue;
            _top = centerY - imageCenterY * e.NewValue;
            ApplyImageLayout();
        }

        private void CropCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDragging = true;
            _lastDragPoint = e.GetPosition(CropCanvas);
            // Capturing the mouse lets move and button-up events arrive even when the pointer
            // leaves the canvas.
            CropCanvas.CaptureMouse();
        }

        private void CropCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDragging = false;
            CropCanvas.ReleaseMouseCapture();
        }

        private void CropCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging)
            {
                return;
            }

            var point = e.GetPosition(CropCanvas);
            // The offsets move by the raw pointer delta; ApplyImageLayout then stops panning at
            // the image edges.
            _left += point.X - _lastDragPoint.X;
            _top += point.Y - _lastDragPoint.Y;
            _lastDragPoint = point;
            ApplyImageLayout();
        }

        private void CropCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event moves the zoom by a fixed 0.08, whatever the delta's size; setting
            // Value routes through ZoomSlider_ValueChanged.
            var step = e.Delta > 0 ? 0.08 : -0.08;
            ZoomSlider.Value = Clamp(ZoomSlider.Value + step, ZoomSlider.Minimum, ZoomSlider.Maximum);
        }

        private void AspectRatioCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored before the bitmap is loaded and for Cover, whose ratio is fixed.
            if (_sourceBitmap == null || _purpose != ImageCropPurpose.MediaImage)
            {
                return;
            }

            // The choice is read from the item's Tag text; a missing or unknown tag falls back to
            // 16:9, and "Original" uses the source's pixel ratio.
            var tag = (AspectRatioCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            var ratio = tag switch
            {
                "16:9" => 16.0 / 9.0,
                "4:3" => 4.0 / 3.0,
                "Original" => _sourceBitmap.PixelWidth / (double)_sourceBitmap.PixelHeight,
                _ => 16.0 / 9.0
            };
            SetCropAspectRatio(ratio);
            // The base size depends on the frame, so the image is refitted and the zoom is reset.
            ResetCropLayout();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CroppedImagePath = SaveCroppedImage();
                // Only a successful save closes the dialog; on error it stays open so the user can
                // retry or cancel.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                DialogService.Error(DesktopText.Format("UI_Unable_to_save_cropped_image_0ca4bfef", ex.Message), DesktopText.Get("UI_Image_crop_1e707090"), this);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private string SaveCroppedImage()
        {
            if (_sourceBitmap == null)
            {
                throw new InvalidOperationException(DesktopText.Get("UI_Image_is_not_loaded_5923bd8b"));
            }

            Directory.CreateDirectory(_destinationFolder);
            // Converts display units to source pixels; SourceImage.Width already includes the
            // zoom. Example: 1000 px shown at 720 gives about 1.389.
            var scaleReciprocalX = _sourceBitmap.PixelWidth / SourceImage.Width;
            var scaleReciprocalY = _sourceBitmap.PixelHeight / SourceImage.Height;

            // -_left is the frame's left edge measured into the displayed image. Max(0) covers a
            // centered, smaller image, where _left is positive.
            var sourceX = Math.Max(0, -_left * scaleReciprocalX);
            var sourceY = Math.Max(0, -_top * scaleReciprocalY);
            // Min keeps the rectangle from extending past the source's right and bottom edges.
            var sourceWidth = Math.Min(_sourceBitmap.PixelWidth - sourceX, _cropWidth * scaleReciprocalX);
            var sourceHeight = Math.Min(_sourceBitmap.PixelHeight - sourceY, _cropHeight * scaleReciprocalY);
            // Floor and Ceiling round the rectangle outward to whole pixels, and the clamps keep
            // it at least 1x1 and inside the bitmap.
            var intX = ClampToInt(Math.Floor(sourceX), 0, _sourceBitmap.PixelWidth - 1);
            var intY = ClampToInt(Math.Floor(sourceY), 0, _sourceBitmap.PixelHeight - 1);
            var intWidth = ClampToInt(Math.Ceiling(sourceWidth), 1, _sourceBitmap.PixelWidth - intX);
            var intHeight = ClampToInt(Math.Ceiling(sourceHeight), 1, _sourceBitmap.PixelHeight - intY);

            var sourceRect = new Int32Rect(intX, intY, intWidth, intHeight);
            var cropped = new CroppedBitmap(_sourceBitmap, sourceRect);
            var output = GetOutputSize(cropped.PixelWidth, cropped.PixelHeight);
            // Scales the crop to exactly the output size on each axis, so the aspect ratio is not
            // preserved if the two differ.
            var transform = new TransformedBitmap(
                cropped,
                new ScaleTransform((double)output.width / cropped.PixelWidth, (double)output.height / cropped.PixelHeight));

            // A GUID file name gives each save a new file; JPEG quality is 82.
            var outputPath = Path.Combine(_destinationFolder, $"{Guid.NewGuid()}.jpg");
            var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
            encoder.Frames.Add(BitmapFrame.Create(transform));
            using var stream = File.Create(outputPath);
            encoder.Save(stream);
            return outputPath;
        }

        private (int width, int height) GetOutputSize(int sourceWidth, int sourceHeight)
        {
            if (_purpose == ImageCropPurpose.Cover)
            {
                return (CoverOutputWidth, CoverOutputHeight);
            }

            // Shrinks the image to fit 1920x1080 and never enlarges it. Example: 3000x2000 gives
            // min(1, 0.64, 0.54) = 0.54, which outputs 1620x1080.
            var scale = Math.Min(1d, Math.Min(MediaImageMaxWidth / (double)sourceWidth, MediaImageMaxHeight / (double)sourceHeight));
            return (Math.Max(1, (int)Math.Round(sourceWidth * scale)), Math.Max(1, (int)Math.Round(sourceHeight * scale)));
        }

        private static double Clamp(double value, double min, double max)
        {
            // An empty range gives its midpoint, which is how ApplyImageLayout centers an image
            // smaller than the frame.
            if (min > max)
            {
                return (min + max) / 2;
            }

            return Math.Max(min, Math.Min(max, value));
        }

        private static int ClampToInt(double value, int min, int max)
        {
            // The (int) cast truncates, so callers floor or ceiling first; an empty range gives
            // min.
            if (min > max)
            {
                return min;
            }

            return Math.Max(min, Math.Min(max, (int)value));
        }
    }
}
