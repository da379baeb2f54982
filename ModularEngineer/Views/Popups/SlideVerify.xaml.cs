/*
 * Runs a slide-to-verify puzzle window: a random image is shown with a translucent 60×60 hole at a
 * random x, and a 60×60 piece cut from the same image at that spot starts at the left edge.
 * Dragging the slide button moves the slider track, the button and the piece by one clamped
 * offset. On release the offset is compared with the hole position. A match sets IsVerified and
 * closes the window after a delay; a miss turns the track red and resets it after 500 ms.
 * Generation reads the hole position and image index, which are shared by the hole, the crop and
 * the check.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;


namespace ModularEngineer.Views.Popups;

public partial class SlideVerify : Window
{
    /// <summary>
    /// Set on press and cleared on release; move and release events are ignored while it is false.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// Window-relative X at press time, so each drag offset is measured from where the press
    /// happened.
    /// </summary>
    private double _startX;
    /// <summary>
    /// Drag offset after clamping to 0.._maxX; it drives the track width, button margin and piece
    /// left, and is what VerifyPosition checks.
    /// </summary>
    private double _currentX;
    /// <summary>
    /// Upper clamp for the drag offset in window pixels.
    /// </summary>
    private double _maxX = 344;
    /// <summary>
    /// Canvas left of the hole, from 60 to 249; the same value picks the crop's x in the source
    /// image.
    /// </summary>
    private double _requiredPosition;
    /// <summary>
    /// One-shot timer: the tick stops it before resetting the slider.
    /// </summary>
    private DispatcherTimer _resetTimer;
    /// <summary>
    /// Zero-based image choice; LoadBackgroundImage and LoadPuzzleImage add 1 to build the resource
    /// name.
    /// </summary>
    private int _currentPuzzleIndex;
    private Border? _puzzleHole;
    public bool IsVerified { get; private set; }

    public SlideVerify()
    {
        InitializeComponent();
        InitializeTimer();
        CreatePuzzleHole();
        // The constructor's CreatePuzzleHole runs while _requiredPosition is still 0, so that hole
        // is not placed; GenerateVerification removes it and builds a placed one.
        GenerateVerification();
    }
    private void InitializeTimer()
    {
        _resetTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _resetTimer.Tick += ResetTimer_Tick;
    }
    private void CreatePuzzleHole()
    {
        // The outer box matches the 60×60 piece so that a correct drag covers it exactly; the
        // 52×52 inner box plus its 2-pixel margin gives the inset look.
        _puzzleHole = new Border
        {
            Width = 60,
            Height = 60,
            Background = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)), 
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.5
            }
        };

        var innerHole = new Border
        {
            Width = 52,
            Height = 52,
            Background = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)), 
            BorderBrush = new SolidColorBrush(Color.FromArgb(180, 200, 200, 200)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(2)
        };

        _puzzleHole.Child = innerHole;
        _puzzleHole.Visibility = Visibility.Visible;
        innerHole.Visibility = Visibility.Visible;

        // Only the first Canvas child of the container is used; without one, the hole is built but
        // never added to the tree.
        var canvas = VerifyImageContainer.Children.OfType<Canvas>().FirstOrDefault();
        if (canvas != null)
        {
            // The element is removed first so it is not inserted a second time into the same
            // panel.
            if (canvas.Children.Contains(_puzzleHole))
            {
                canvas.Children.Remove(_puzzleHole);
            }

            // 将阴影盒子插入到最底层
            canvas.Children.Insert(0, _puzzleHole);
            Panel.SetZIndex(_puzzleHole, 0);
            Panel.SetZIndex(PuzzleImage, 1);

            // 设置位置
            if (_requiredPosition > 0)
            {
                // After generation the position is at least 60, so this branch always runs then;
                // top 90 matches the piece's top, so only x has to line up.
                Canvas.SetLeft(_puzzleHole, _requiredPosition);
                Canvas.SetTop(_puzzleHole, 90);
            }
        }
    }

    private void ResetTimer_Tick(object sender, EventArgs e)
    {
        _resetTimer.Stop();
        ResetSlider();
    }
    private void GenerateVerification()
    {
        // Random.Next excludes its upper bound, so positions run 60..249 and indexes 0..4 (images
        // 1 to 5).
        var random = new Random();

        // 随机选择位置
        _requiredPosition = random.Next(60, 250);

        // 随机选择图片 (1-5)
        _currentPuzzleIndex = random.Next(0, 5);

        // 清理之前的拼图
        var canvas = VerifyImageContainer.Children.OfType<Canvas>().FirstOrDefault();
        if (canvas != null && _puzzleHole != null && canvas.Children.Contains(_puzzleHole))
        {
            canvas.Children.Remove(_puzzleHole);
        }

        // 重新创建拼图洞
        CreatePuzzleHole();

        // 先加载背景图，再创建拼图
        LoadBackgroundImage(_currentPuzzleIndex);

        // 使用延时加载确保背景图已经加载完成
        var delayTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };

        // The handler stops its timer first, so the piece is loaded once from here;
        // AdjustImageScale may load it again once the background's layout is known.
        delayTimer.Tick += (s, e) =>
        {
            delayTimer.Stop();
            LoadPuzzleImage(_currentPuzzleIndex);
        };

        delayTimer.Start();
    }
    // 专门加载背景图
    private void LoadBackgroundImage(int puzzleIndex)
    {
        try
        {
            var bgUri = new Uri($"pack://application:,,,/ModularEngineer;component/Resources/Images/verify/save{puzzleIndex + 1}.jpg");
            var bgImage = new BitmapImage(bgUri);

            // 等待背景图加载完成后再调整比例
            bgImage.DownloadCompleted += (s, e) =>
            {
                // A further 100 ms delay gives layout time to set BackgroundImage's ActualWidth
                // and ActualHeight before the scale is used.
                Dispatcher.Invoke(() =>
                {
                    // 确保UI已经更新完毕，背景图容器有正确大小
                    var timer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(100)
                    };
                    timer.Tick += (ts, te) =>
                    {
                        timer.Stop();
                        AdjustImageScale();
                    };
                    timer.Start();
                });
            };

            // The handler is attached before the source is set, so a completed download reaches
            // it.
            BackgroundImage.Source = bgImage;
        }
        catch (Exception)
        {
            // 如果图片加载失败，显示占位符
            VerifyImageContainer.Background = Brushes.LightGray;
        }
    }
    /// <summary>
    /// Puts the hole at the same (_requiredPosition, 90) spot and layering that CreatePuzzleHole
    /// uses.
    /// </summary>
    private void SetPuzzleHolePosition()
    {
        if (_puzzleHole != null)
        {
            // 使用Canvas绝对定位
            Canvas.SetLeft(_puzzleHole, _requiredPosition);
            Canvas.SetTop(_puzzleHole, 90);
            _puzzleHole.Visibility = Visibility.Visible;

            // 确定层级关系
            var canvas = VerifyImageContainer.Children.OfType<Canvas>().FirstOrDefault();
            if (canvas != null)
            {
                Panel.SetZIndex(_puzzleHole, 0);    // 阴影块在底层
                Panel.SetZIndex(PuzzleImage, 1);    // 拼图元素在顶层
            }
        }
    }
    // 调整图片比例
    private void AdjustImageScale()
    {
        // With a zero ActualWidth the crop scale cannot be computed, so nothing is reloaded; the
        // two ratios are computed but not used, and the only effect is rebuilding the piece.
        if (BackgroundImage.Source != null && BackgroundImage.ActualWidth > 0)
        {
            var bitmap = BackgroundImage.Source as BitmapImage;
            if (bitmap != null)
            {
                // 计算缩放比例（为后续可能的扩展预留）
                var _ = bitmap.PixelWidth / BackgroundImage.ActualWidth;
                var __ = bitmap.PixelHeight / BackgroundImage.ActualHeight;

                // 重新加载拼图片，确保使用正确的比例
                LoadPuzzleImage(_currentPuzzleIndex);
            }
        }
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshVerification();
    }
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
    /// <summary>
    /// Cuts a 60×60 window-sized square at (_requiredPosition, 90) out of the full-resolution image
    /// by converting display units to pixels. The crop runs at once when the bitmap is already
    /// loaded, or later in DownloadCompleted.
    /// </summary>
    private void LoadPuzzleImage(int puzzleIndex)
    {
        try
        {
            // 创建 BitmapImage 实例，启用缓存
            var bgImage = new BitmapImage();
            bgImage.BeginInit();
            string bgUriString = $"pack://application:,,,/ModularEngineer;component/Resources/Images/verify/save{puzzleIndex + 1}.jpg";
            bgImage.UriSource = new Uri(bgUriString);
            // OnLoad decodes the whole image at EndInit, so PixelWidth and PixelHeight are valid
            // straight away when no download is pending.
            bgImage.CacheOption = BitmapCacheOption.OnLoad; // 加载时缓存数据
            bgImage.EndInit();

            // 等待图片完全加载
            bgImage.DownloadCompleted += (s, e) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // 计算比例
                        double containerWidth = BackgroundImage.ActualWidth;
                        double containerHeight = BackgroundImage.ActualHeight;
                        double imageWidth = bgImage.PixelWidth;
                        double imageHeight = bgImage.PixelHeight;

                        // Pixels per displayed unit; e.g. a 700-pixel-wide image shown 350 wide
                        // gives scaleX = 2.
                        double scaleX = imageWidth / containerWidth;
                        double scaleY = imageHeight / containerHeight;

                        // 计算裁剪坐标
                        int cropX = (int)(_requiredPosition * scaleX);
                        int cropY = (int)(90 * scaleY);

                        // 确保裁剪区域在图片范围内
                        cropX = Math.Max(0, Math.Min(cropX, (int)(imageWidth - 60 * scaleX)));
                        cropY = Math.Max(0, Math.Min(cropY, (int)(imageHeight - 60 * scaleY)));

                        // The crop is 60 display units in source pixels (120 at scale 2) and is
                        // then shown at 60×60.
                        int cropWidth = (int)(60 * scaleX);
                        int cropHeight = (int)(60 * scaleY);

                        CroppedBitmap croppedBitmap = new CroppedBitmap(
                            bgImage,
                            new Int32Rect(cropX, cropY, cropWidth, cropHeight)
                        );

                        PuzzleImage.Source = croppedBitmap;
                    }
                    catch (Exception)
                    {
                        // 如果裁剪失败，直接使用原图
                        PuzzleImage.Source = bgImage;
                    }

                    // Sizing is set after both paths, so the whole-image fallback is also squeezed
                    // into 60×60.
                    PuzzleImage.Width = 60;
                    PuzzleImage.Height = 60;

                    // The piece starts at left 0, matching the slider's zero offset.
                    Canvas.SetLeft(PuzzleImage, 0);
                    Canvas.SetTop(PuzzleImage, 90);
                    PuzzleImage.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Gray,
                        Direction = 315,
                        ShadowDepth = 2,
                        BlurRadius = 5,
                        Opacity = 0.5
                    };
                    PuzzleImage.Visibility = Visibility.Visible;
                });
            };

            // 如果图片已经加载完成（IsDownloading = false）
            if (!bgImage.IsDownloading)
            {
                // 立即触发加载逻辑
                double containerWidth = BackgroundImage.ActualWidth;
                double containerHeight = BackgroundImage.ActualHeight;
                double imageWidth = bgImage.PixelWidth;
                double imageHeight = bgImage.PixelHeight;

                // Same arithmetic as the DownloadCompleted handler, but an exception here goes to
                // the outer catch, which shows the uncropped image instead.
                double scaleX = imageWidth / containerWidth;
                double scaleY = imageHeight / containerHeight;

                int cropX = (int)(_requiredPosition * scaleX);
                int cropY = (int)(90 * scaleY);

                cropX = Math.Max(0, Math.Min(cropX, (int)(imageWidth - 60 * scaleX)));
                cropY = Math.Max(0, Math.Min(cropY, (int)(imageHeight - 60 * scaleY)));

                int cropWidth = (int)(60 * scaleX);
                int cropHeight = (int)(60 * scaleY);

                CroppedBitmap croppedBitmap = new CroppedBitmap(
                    bgImage,
                    new Int32Rect(cropX, cropY, cropWidth, cropHeight)
                );

                PuzzleImage.Source = croppedBitmap;
                PuzzleImage.Width = 60;
                PuzzleImage.Height = 60;

                Canvas.SetLeft(PuzzleImage, 0);
                Canvas.SetTop(PuzzleImage, 90);
                PuzzleImage.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Gray,
                    Direction = 315,
                    ShadowDepth = 2,
                    BlurRadius = 5,
                    Opacity = 0.5
                };
                PuzzleImage.Visibility = Visibility.Visible;
            }
        }
        catch (Exception)
        {
            // 如果失败，直接使用整张原图
            try
            {
                // Last fallback: the whole image, clipped to its top-left 60×60 region, so it does
                // not show the hole's area.
                var bgUri = new Uri($"pack://application:,,,/ModularEngineer;component/Resources/Images/verify/save{puzzleIndex + 1}.jpg");
                var bgImage = new BitmapImage(bgUri);

                // 设置图片大小为60x60
                PuzzleImage.Source = bgImage;
                PuzzleImage.Width = 60;
                PuzzleImage.Height = 60;

                // 设置拼图块的位置
                Canvas.SetLeft(PuzzleImage, 0);
                Canvas.SetTop(PuzzleImage, 90);

                // 裁剪为60x60区域
                PuzzleImage.Clip = new RectangleGeometry(new Rect(0, 0, 60, 60));
                PuzzleImage.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Gray,
                    Direction = 315,
                    ShadowDepth = 2,
                    BlurRadius = 5,
                    Opacity = 0.5
                };
            }
            catch (Exception)
            {
                // 静默失败
            }
        }
    }

    /// <summary>
    /// Preview events with Handled set keep the button's own handling from running during a drag.
    /// </summary>
    private void SlideButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDragging = true;
        _startX = e.GetPosition(this).X;
        // Capture keeps move and release events coming even when the pointer leaves the button.
        SlideButton.CaptureMouse();
        e.Handled = true;
    }
    private void SlideButton_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;

        // Example: press at X 100, move to X 230, offset 130; moving left of the start gives 0.
        _currentX = (e.GetPosition(this).X - _startX);

        // 限制范围
        if (_currentX < 0) _currentX = 0;
        if (_currentX > _maxX) _currentX = _maxX;

        // Track width, button margin and piece left all use the same offset, so the piece follows
        // the button one-to-one.
        SlideTrack.Width = _currentX;
        SlideButton.Margin = new Thickness(_currentX, 0, 0, 0);

        // 只移动拼图块，不移动阴影块
        Canvas.SetLeft(PuzzleImage, _currentX);

        e.Handled = true;
    }

    private void SlideButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging) return;

        _isDragging = false;
        SlideButton.ReleaseMouseCapture();

        // Checking happens only on release, never during the move.
        VerifyPosition();
        e.Handled = true;
    }
    private void VerifyPosition()
    {
        // Example: hole at 120 passes for offsets 115 through 125; 126 fails.
        double tolerance = 5;

        if (Math.Abs(_currentX - _requiredPosition) <= tolerance)
        {
            SlideTrack.Background = Brushes.LimeGreen;
            IsVerified = true;

            // One-shot 800 ms delay so the green track is visible before closing.
            var closeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(800)
            };

            closeTimer.Tick += (s, e) =>
            {
                closeTimer.Stop();
                // A refresh or a missed drag since the pass clears IsVerified; the window then stays.
                if (IsVerified) Close();
            };

            closeTimer.Start();
        }
        else
        {
            // The red track stays until _resetTimer fires 500 ms later and calls ResetSlider.
            SlideTrack.Background = Brushes.IndianRed;
            IsVerified = false;
            _resetTimer.Start();
        }
    }
    private void ResetSlider()
    {
        // Only the slider and the piece's x are reset; the hole, the image and the crop stay, so
        // the same puzzle can be retried.
        SlideTrack.Width = 0;
        SlideButton.Margin = new Thickness(0, 0, 0, 0);
        _currentX = 0;

        Canvas.SetLeft(PuzzleImage, 0);
        // 拼图块的位置保持不变
        Canvas.SetTop(PuzzleImage, 90);
        // 阴影块位置也不改变

        SlideTrack.Background = (Brush)new BrushConverter().ConvertFromString("#1991FA")!;
    }

    /// <summary>
    /// Builds a new puzzle; it is public and is also reached from the refresh button.
    /// </summary>
    public void RefreshVerification()
    {
        ResetSlider();

        var canvas = VerifyImageContainer.Children.OfType<Canvas>().FirstOrDefault();
        if (canvas != null && _puzzleHole != null && canvas.Children.Contains(_puzzleHole))
        {
            canvas.Children.Remove(_puzzleHole);
        }

        CreatePuzzleHole();
        // GenerateVerification removes the hole and creates it once more, now at the new position.
        GenerateVerification();

        // Cleared after regeneration, so a pass earlier than the refresh no longer counts.
        IsVerified = false;
    }
}
