/*
 * Lets the user load a JPEG, drag four corner handles of a quadrilateral drawn over it, and save a
 * perspective-corrected copy. Mouse handlers move the handles and edge lines, and on release
 * calculateGrid turns the quadrilateral into two edge-intersection points and a coefficient ef, in
 * coordinates centred on the corner centroid and scaled by pixscale. drawGrid combines those
 * values with the zoom, whScale and aspectRatio controls into a projective mapping, draws its grid
 * and then enables the straighten button. straightenButton_Click rebuilds the same mapping,
 * resamples every output pixel from the source and writes a JPEG. Slider and text-box pairs keep
 * each other in sync through the blockwhupdate flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Controls;

namespace Straightener {
    public partial class MainWindow : Window {
        /// <summary>
        /// While true, the slider and text-box handlers return at once. It starts true so that
        /// events raised while InitializeComponent applies initial values are ignored. Each handler
        /// also sets it around its write to the partner control, so the slider and the text box
        /// don't update each other in a loop.
        /// </summary>
        bool blockwhupdate = true;
        /// <summary>
        /// Set by openButton_Click; straightenButton_Click reads its pixels, size and DPI from it.
        /// </summary>
        BitmapImage originalImage;
        /// <summary>
        /// Ellipse grabbed in corner_MouseDown; MyCanvas_MouseMove recentres it on the pointer
        /// after each move.
        /// </summary>
        Ellipse draggedObject;
        /// <summary>
        /// Which handle is being dragged; with none, mouse moves are ignored.
        /// </summary>
        DragElement dragging = DragElement.none;
        /// <summary>
        /// Coefficient of grid y in the mapping's denominator, which also scales bf, df and ef. It
        /// equals 10 raised to the wSlider value, so its default of 0.1 matches the slider reset
        /// value of -1.
        /// </summary>
        double zoom = 0.1;
        /// <summary>
        /// Results of calculateGrid in normalized coordinates: (bf, df) and (ae, ce) are the points
        /// where the two pairs of opposite quadrilateral edges meet, and ef sets the mapping's
        /// x-direction coefficient.
        /// </summary>
        double ef, bf, df, ae, ce;
        /// <summary>
        /// Extra factor on the x-direction coefficients, 10 raised to the whSlider value, kept
        /// within 0.1 to 10 when typed.
        /// </summary>
        double whScale = 1.0;
        /// <summary>
        /// Canvas pixels per normalized unit: half the larger image dimension, so normalized values
        /// of ±1 span about the longer side of the image.
        /// </summary>
        double pixscale = 100;
        /// <summary>
        /// originX and originY are the canvas position of the corner centroid, the origin of
        /// normalized coordinates. offsetX and offsetY are the gridcenter handle's position
        /// relative to that origin, in canvas pixels.
        /// </summary>
        double originX = 25.0, originY = 25.0, offsetX, offsetY;
        /// <summary>
        /// Positive values reduce the output width factor modX to 1 minus the value; negative
        /// values reduce the height factor modY to 1 plus the value.
        /// </summary>
        double aspectRatio;
        /// <summary>
        /// Source pixels packed as RGB, 3 bytes per pixel, row by row; refilled on each straighten.
        /// </summary>
        byte[] originalPixels;
        /// <summary>
        /// Folder of the last opened file, used as the starting folder of both file dialogs.
        /// </summary>
        string saveDir;
        /// <summary>
        /// Lines added by drawGrid, kept so that clearGrid can take them off the canvas.
        /// </summary>
        List<Line> gridLines = new List<Line>(50);

        public MainWindow() {
            InitializeComponent();
            // Only from here on do the value-changed handlers react; see blockwhupdate.
            this.blockwhupdate = false;
        }

        /// <summary>
        /// The slider works on a log10 scale: 0 gives whScale 1, -1 gives 0.1 and 1 gives 10. The
        /// text box is written under blockwhupdate, so its handler doesn't reparse the rounded text
        /// and move the slider back.
        /// </summary>
        private void whSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (this.blockwhupdate) {
                return;
            }
            if (this.showGrid.IsChecked == true) {
                this.clearGrid();
            }
            double newVal = Math.Pow(10, e.NewValue);
            this.whScale = newVal;
            this.blockwhupdate = true;
            this.whValue.Text = newVal.ToString("0.00");
            this.blockwhupdate = false;
            // Only cc depends on whScale, so the grid is redrawn from the existing calculateGrid
            // results without recalculating them.
            if (this.showGrid.IsChecked == true) {
                this.drawGrid();
            }
        }

        /// <summary>
        /// Turns typed text into whScale. Unparseable text counts as 1.0 and values are clamped to
        /// 0.1..10, so typing 25 gives 10 and moves the slider to log10(10) = 1.
        /// </summary>
        private void whValue_TextChanged(object sender, TextChangedEventArgs e) {
            if (this.blockwhupdate) {
                return;
            }
            var tb = (TextBox)sender;
            var text = tb.Text;
            double newVal;
            if (this.showGrid.IsChecked == true) {
                this.clearGrid();
            }
            if (!Double.TryParse(text, out newVal)) {
                newVal = 1.0;
            }
            if (newVal < 0.1) {
                newVal = 0.1;
            } else if (newVal > 10.0) {
                newVal = 10.0;
            }
            this.whScale = newVal;
            double loggedVal = Math.Log10(newVal);
            this.blockwhupdate = true;
            this.whSlider.Value = loggedVal;
            this.blockwhupdate = false;
            if (this.showGrid.IsChecked == true) {
                this.drawGrid();
            }
        }
        /// <summary>
        /// Double-click resets to 0, i.e. whScale 1; the value change then runs
        /// whSlider_ValueChanged.
        /// </summary>
        private void whSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            this.whSlider.Value = 0;
        }

        /// <summary>
        /// Restores control defaults and a 40-pixel square with corners at (10,10), (50,10),
        /// (50,50) and (10,50). line1 runs from corner41 to corner12, line2 on to corner23, line3
        /// to corner34 and line4 back to corner41, so each line starts at one corner and ends at
        /// the next.
        /// </summary>
        private void resetUI() {
            this.showGrid.IsChecked = false;
            this.otherSide.IsChecked = false;
            this.whSlider.Value = 0;
            this.arSlider.Value = 0;
            this.wSlider.Value = -1;
            this.line1.X1 = 10;
            this.line1.Y1 = 10;
            this.line2.X1 = 50;
            this.line2.Y1 = 10;
            this.line3.X1 = 50;
            this.line3.Y1 = 50;
            this.line4.X1 = 10;
            this.line4.Y1 = 50;

            this.line1.X2 = 50;
            this.line1.Y2 = 10;
            this.line2.X2 = 50;
            this.line2.Y2 = 50;
            this.line3.X2 = 10;
            this.line3.Y2 = 50;
            this.line4.X2 = 10;
            this.line4.Y2 = 10;

            // Each handle ellipse is centred on its corner by subtracting half its size.
            Canvas.SetLeft(this.corner41, this.line1.X1 - this.corner41.Width / 2);
            Canvas.SetTop(this.corner41, this.line1.Y1 - this.corner41.Height / 2);
            Canvas.SetLeft(this.corner12, this.line2.X1 - this.corner12.Width / 2);
            Canvas.SetTop(this.corner12, this.line2.Y1 - this.corner12.Height / 2);
            Canvas.SetLeft(this.corner23, this.line3.X1 - this.corner23.Width / 2);
            Canvas.SetTop(this.corner23, this.line3.Y1 - this.corner23.Height / 2);
            Canvas.SetLeft(this.corner34, this.line4.X1 - this.corner34.Width / 2);
            Canvas.SetTop(this.corner34, this.line4.Y1 - this.corner34.Height / 2);
            // The origin is the mean of the four corners, (30, 30) here. The grid-centre handle
            // sits at the origin plus the zeroed offset.
            this.originX = (this.line1.X1 + this.line2.X1 + this.line3.X1 + this.line4.X1) / 4;
            this.originY = (this.line1.Y1 + this.line2.Y1 + this.line3.Y1 + this.line4.Y1) / 4;
            this.offsetX = 0;
            this.offsetY = 0;
            Canvas.SetLeft(this.gridcenter, this.originX + this.offsetX - this.gridcenter.Width / 2);
            Canvas.SetTop(this.gridcenter, this.originY + this.offsetY - this.gridcenter.Height / 2);
            Canvas.SetLeft(this.center, this.originX - this.center.Width / 2);
            Canvas.SetTop(this.center, this.originY - this.center.Height / 2);
        }

        private void openButton_Click(object sender, RoutedEventArgs e) {
            // Reset happens before the dialog, so cancelling still leaves the quadrilateral and
            // controls reset.
            this.resetUI();
            var fileDialog = new System.Windows.Forms.OpenFileDialog();
            if (this.saveDir != null) {
                fileDialog.InitialDirectory = this.saveDir;
            } else {
                fileDialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
            }
            fileDialog.Filter = "Image files (*.jpg)|*.jpg|All Files (*.*)|*.*";
            fileDialog.RestoreDirectory = true;
            if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) {
                return;
            }
            var fileName = fileDialog.FileName;
            this.saveDir = System.IO.Path.GetDirectoryName(fileName);
            this.originalImage = new BitmapImage();
            this.originalImage.BeginInit();
            this.originalImage.UriSource = new Uri(fileName);
            this.originalImage.EndInit();
            var brush = new ImageBrush();
            brush.ImageSource = this.originalImage;
            brush.Stretch = Stretch.UniformToFill;
            // The canvas is sized in image pixels and filled by the image, so canvas coordinates
            // double as source pixel coordinates in straightenButton_Click.
            this.MyCanvas.Width = this.originalImage.PixelWidth;
            this.MyCanvas.Height = this.originalImage.PixelHeight;
            this.MyCanvas.Background = brush;
            // Integer division: a 4001 by 3000 image gives pixscale 2000.
            this.pixscale = Math.Max(this.originalImage.PixelWidth, this.originalImage.PixelHeight) / 2;
            this.MyScrollViewer.Visibility = Visibility.Visible;
        }

        private void showGrid_Unchecked(object sender, RoutedEventArgs e) {
            // clearGrid also disables the straighten button.
            this.clearGrid();
            this.gridcenter.Visibility = Visibility.Hidden;
        }

        private void arSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // Double-click returns the aspect slider to 0, which makes both modX and modY 1.
            this.arSlider.Value = 0;
        }
        /// <summary>
        /// Takes the slider value directly as aspectRatio, with no log scale, and shows it with two
        /// decimals. Within the grid, only the thick border lines depend on it.
        /// </summary>
        private void arSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (this.blockwhupdate) {
                return;
            }
            if (this.showGrid.IsChecked == true) {
                this.clearGrid();
            }
            var newVal = this.arSlider.Value;
            this.aspectRatio = newVal;
            this.arValue.Text = newVal.ToString("0.00");
            if (this.showGrid.IsChecked == true) {
                this.drawGrid();
            }
        }

        /// <summary>
        /// Pulls each output pixel from the source through the projective mapping that drawGrid
        /// uses, so the saved image covers the thick border rectangle of the grid. It reads ae, ce,
        /// bf, df and ef, so calculateGrid must have run; a successful drawGrid is what enables the
        /// button.
        /// </summary>
        private void straightenButton_Click(object sender, RoutedEventArgs e) {
            BitmapSource src = this.originalImage;
            // Pixels are read as Rgb24 so that every pixel is 3 bytes; other formats are converted
            // first.
            if (this.originalImage.Format != PixelFormats.Rgb24) {
                src = new FormatConvertedBitmap(this.originalImage, PixelFormats.Rgb24, null, 0);
            }
            this.originalPixels = new byte[src.PixelWidth * 3 * src.PixelHeight];
            src.CopyPixels(this.originalPixels, 3 * this.originalImage.PixelWidth, 0);

            double modX, modY;
            // The output border in grid units is ±modX by ±modY. For example, aspectRatio 0.25
            // gives modX 0.75 and modY 1, and -0.25 gives modX 1 and modY 0.75.
            if (this.aspectRatio > 0) {
                modY = 1;
                modX = 1 - this.aspectRatio;
            } else {
                modX = 1;
                modY = 1 + this.aspectRatio;
            }

            // Grid point (x, y) maps to ((cy·x + cb·y)/(cc·x + zoom·y + 1), (co·x + ca·y)/(cc·x +
            // zoom·y + 1)) in normalized coordinates. (0,0) maps to the origin. Points far along
            // grid x approach (ae, ce) and points far along grid y approach (bf, df), because
            // cy/cc = ae, co/cc = ce, cb/zoom = bf and ca/zoom = df.
            double cy, co, ca, cb, cc;
            cc = this.ef * this.zoom * this.whScale;
            cb = this.bf * this.zoom;
            ca = this.df * this.zoom;
            cy = this.ae * cc;
            co = this.ce * cc;
            // Parallel opposite edges make calculateGrid divide by zero; the resulting NaN or
            // infinite coefficients end the method here with nothing written.
            if (Double.IsNaN(cy) || Double.IsNaN(cb) || Double.IsNaN(co) || Double.IsNaN(ca) || Double.IsNaN(cc) || Double.IsNaN(this.zoom)) {
                return;
            }
            if (Double.IsInfinity(cy) || Double.IsInfinity(cb) || Double.IsInfinity(co) || Double.IsInfinity(ca) || Double.IsInfinity(cc) || Double.IsInfinity(this.zoom)) {
                return;
            }

            double x, y, sx, sy;
            // The offset is converted to normalized units with y pointing up. sx and sy solve the
            // mapping backwards for the grid point that lands on the offset, so adding them to
            // grid coordinates centres the output on the gridcenter handle. With a zero offset
            // both numerators are 0.
            double offX = this.offsetX / this.pixscale;
            double offY = -this.offsetY / this.pixscale;
            sx = (ca * offX - cb * offY) / ((this.zoom * co - ca * cc) * offX + (cb * cc - cy * this.zoom) * offY + ca * cy - cb * co);
            sy = (co * offX - cy * offY) / ((ca * cc - this.zoom * co) * offX + (cy * this.zoom - cb * cc) * offY + cb * co - ca * cy);
            // Where grid point (1,1) lands decides orientation. A negative normalized x means grid
            // x runs leftwards in the image, so columns are mirrored. A positive y means grid y
            // runs upwards, so rows are reversed to put it at the top, since row numbers grow
            // downwards.
            x = 1.0;
            y = 1.0;
            double asrc = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
            double osrc = (co * x + ca * y) / (cc * x + this.zoom * y + 1);

            bool flipX = asrc < 0;
            bool flipY = osrc > 0;
            // The next steps map the border corners (modX,modY), (-modX,modY), (-modX,-modY) and
            // (modX,-modY) in turn, measuring the image-space length of each edge between them. ax
            // and ax3Len are the two edges along grid x; ay and ay3 are the two along grid y.
            x = modX + sx;
            y = modY + sy;
            asrc = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
            osrc = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
            x = -modX + sx;
            double ax2 = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
            double ax2o = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
            double ax = Math.Sqrt(Math.Pow(ax2 - asrc, 2) + Math.Pow(ax2o - osrc, 2));
            y = -modY + sy;
            asrc = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
            osrc = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
            double ay = Math.Sqrt(Math.Pow(ax2 - asrc, 2) + Math.Pow(ax2o - osrc, 2));
            x = modX + sx;
            double ax3 = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
            double ax3o = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
            double ax3Len = Math.Sqrt(Math.Pow(ax3 - asrc, 2) + Math.Pow(ax3o - osrc, 2));
            y = modY + sy;
            asrc = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
            osrc = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
            double ay3 = Math.Sqrt(Math.Pow(ax3 - asrc, 2) + Math.Pow(ax3o - osrc, 2));
            // Keeping the longer edge of each pair means neither border side gets fewer output
            // pixels than its longer image edge spans.
            ax = Math.Max(ax, ax3Len);
            ay = Math.Max(ay, ay3);

            double width;
            double height;
            // The output aspect is fixed at modX:modY, and whichever direction needs more pixels
            // per grid unit sets the scale. With ax 1.2, ay 0.9, modX 0.75, modY 1 and pixscale
            // 1000, 1.6 > 0.9, so width is 1200 and height is 1200 / 0.75 = 1600.
            if (ax / modX > ay / modY) {
                width = ax * this.pixscale;
                height = width / modX * modY;
            } else {
                height = ay * this.pixscale;
                width = height / modY * modX;
            }
            // Asks before going on when either side exceeds twice the source size; answering No
            // ends the method.
            if ((width > this.originalImage.PixelWidth * 2) || (height > this.originalImage.PixelHeight * 2)) {
                if (System.Windows.Forms.MessageBox.Show("The output image width or height is more than a factor of 2 larger than initial image.\nProceeding may generate a huge image. Continue?", "Image Size Warning", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No) {
                    return;
                }
            }
            // Sizes are truncated to whole pixels, while width and height keep their fractions for
            // the coordinate scaling below.
            var widthP = (int)width;
            var heightP = (int)height;
            var destPixels = new byte[widthP * 3 * heightP];
            // Each output pixel (xc, yc) is scaled to grid coordinates from -modX up to just under
            // modX (and likewise for y), shifted by sx and sy, then mapped into the image. With
            // width 1200 and modX 0.75, xc 600 gives x = 0 + sx.
            for (int xc = 0; xc < widthP; xc++) {
                for (int yc = 0; yc < heightP; yc++) {
                    x = (xc / width * 2 - 1) * modX + sx;
                    y = (yc / height * 2 - 1) * modY + sy;

                    double xp, yp;
                    xp = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
                    yp = (co * x + ca * y) / (cc * x + this.zoom * y + 1);

                    // Back to canvas pixels: scale by pixscale, shift to the origin and flip y to
                    // point down again.
                    xp = xp * this.pixscale + this.originX;
                    yp = this.originY - yp * this.pixscale;

                    // Truncation picks a single source pixel, with no interpolation.
                    int xcp = (int)xp;
                    int ycp = (int)yp;
                    int xi, yi;
                    // flipX and flipY change only where the sample is stored, not which source
                    // pixel is read.
                    if (flipX) {
                        xi = widthP - 1 - xc;
                    } else {
                        xi = xc;
                    }
                    if (flipY) {
                        yi = heightP - 1 - yc;
                    } else {
                        yi = yc;
                    }
                    // Samples that fall outside the source image become black.
                    if (xcp < 0 || xcp >= this.originalImage.PixelWidth || ycp < 0 || ycp >= this.originalImage.PixelHeight) {
                        // The byte index is 3 per pixel plus 3·width per row, with channel offsets
                        // 0, 1 and 2.
                        destPixels[xi * 3 + yi * widthP * 3] = 0;
                        destPixels[xi * 3 + 1 + yi * widthP * 3] = 0;
                        destPixels[xi * 3 + 2 + yi * widthP * 3] = 0;
                    } else {
                        destPixels[xi * 3 + yi * widthP * 3] = this.originalPixels[xcp * 3 + ycp * this.originalImage.PixelWidth * 3];
                        destPixels[xi * 3 + 1 + yi * widthP * 3] = this.originalPixels[xcp * 3 + 1 + ycp * this.originalImage.PixelWidth * 3];
                        destPixels[xi * 3 + 2 + yi * widthP * 3] = this.originalPixels[xcp * 3 + 2 + ycp * this.originalImage.PixelWidth * 3];
                    }
                }
            }

            // The output keeps the source DPI and the same Rgb24 layout, with a stride of 3 bytes
            // per pixel.
            var outImage = new WriteableBitmap(widthP, heightP, this.originalImage.DpiX, this.originalImage.DpiY, PixelFormats.Rgb24, null);
            outImage.WritePixels(new Int32Rect(0, 0, widthP, heightP), destPixels, 3 * widthP, 0);

            // The file is JPEG-encoded whatever extension is chosen; cancelling discards the
            // computed image.
            var saveDialog = new System.Windows.Forms.SaveFileDialog();
            saveDialog.InitialDirectory = this.saveDir;
            saveDialog.Filter = "Image files (*.jpg)|*.jpg|All Files (*.*)|*.*";
            saveDialog.RestoreDirectory = true;
            if (saveDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) {
                return;
            }
            // FileMode.Create replaces an existing file of that name.
            using (var fileStream = new FileStream(saveDialog.FileName, FileMode.Create)) {
                var encoder = new JpegBitmapEncoder {
                    Frames = { BitmapFrame.Create(outImage) }
                };
                encoder.Save(fileStream);
                fileStream.Close();
            }

        }

        /// <summary>
        /// Switches which intersection point supplies the angle for ef, so a visible grid is
        /// recalculated, not just redrawn.
        /// </summary>
        private void otherSide_Checked(object sender, RoutedEventArgs e) {
            if (this.showGrid.IsChecked == true) {
                this.clearGrid();
                this.calculateGrid();
                this.drawGrid();
            }
        }

        private void otherSide_Unchecked(object sender, RoutedEventArgs e) {
            // Same recalculation as on checking, since ef depends on this box either way.
            if (this.showGrid.IsChecked == true) {
                this.clearGrid();
                this.calculateGrid();
                this.drawGrid();
            }
        }

        /// <summary>
        /// Double-click returns zoom to 10^-1 = 0.1.
        /// </summary>
        private void wSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            this.wSlider.Value = -1;
        }
        /// <summary>
        /// Same log10 scheme as whSlider, shown with three decimals: slider value v gives zoom
        /// 10^v. Zoom doesn't enter calculateGrid, so only a redraw is needed.
        /// </summary>
        private void wSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (this.blockwhupdate) {
                return;
            }
            if (this.showGrid.IsChecked == true) {
                this.clearGrid();
            }
            double newVal = Math.Pow(10, e.NewValue);
            this.zoom = newVal;
            this.blockwhupdate = true;
            this.wValue.Text = newVal.ToString("0.000");
            this.blockwhupdate = false;
            if (this.showGrid.IsChecked == true) {
                this.drawGrid();
            }
        }
        /// <summary>
        /// Unparseable text falls back to 0.1. Values are clamped to 0.001..10 before the slider is
        /// moved to their log10.
        /// </summary>
        private void wValue_TextChanged(object sender, TextChangedEventArgs e) {
            if (this.blockwhupdate) {
                return;
            }
            var tb = (TextBox)sender;
            var text = tb.Text;
            double newVal;
            if (this.showGrid.IsChecked == true) {
                this.clearGrid();
            }
            if (!Double.TryParse(text, out newVal)) {
                newVal = 0.1;
            }
            if (newVal < 0.001) {
                newVal = 0.001;
            } else if (newVal > 10.0) {
                newVal = 10.0;
            }
            this.zoom = newVal;
            double loggedVal = Math.Log10(newVal);
            this.blockwhupdate = true;
            this.wSlider.Value = loggedVal;
            this.blockwhupdate = false;
            if (this.showGrid.IsChecked == true) {
                this.drawGrid();
            }
        }

        /// <summary>
        /// Turns the quadrilateral into ae, ce, bf, df and ef. Corners are first labelled p1..p4 so
        /// that p1–p3 and p2–p4 lie on the pair of opposite edges containing the steeper of line1
        /// and line2, and p1–p2 and p3–p4 lie on the other pair. The inner branches only change the
        /// labelling within those pairs according to which way line1 and line2 run.
        /// </summary>
        private void calculateGrid() {
            Point p1, p2, p3, p4;
            p1 = new Point();
            p2 = new Point();
            p3 = new Point();
            p4 = new Point();
            // Slopes are dy/dx. A vertical line1 gives an infinite or NaN grad1, which the X1 ==
            // X2 test catches first.
            double grad1 = (this.line1.Y1 - this.line1.Y2) / (this.line1.X1 - this.line1.X2);
            double grad2 = (this.line2.Y1 - this.line2.Y2) / (this.line2.X1 - this.line2.X2);
            if (this.line1.X1 == this.line1.X2 || Math.Abs(grad1) > Math.Abs(grad2)) {
                if (this.line1.Y1 < this.line1.Y2) {
                    if (this.line2.X1 < this.line2.X2) {
                        p1.X = this.line2.X1;
                        p1.Y = this.line2.Y1;
                        p2.X = this.line2.X2;
                        p2.Y = this.line2.Y2;
                        p3.X = this.line1.X1;
                        p3.Y = this.line1.Y1;
                        p4.X = this.line3.X2;
                        p4.Y = this.line3.Y2;
                    } else {
                        p1.X = this.line2.X2;
                        p1.Y = this.line2.Y2;
                        p2.X = this.line2.X1;
                        p2.Y = this.line2.Y1;
                        p3.X = this.line3.X2;
                        p3.Y = this.line3.Y2;
                        p4.X = this.line1.X1;
                        p4.Y = this.line1.Y1;
                    }
                } else {
                    if (this.line2.X1 < this.line2.X2) {
                        p1.X = this.line1.X1;
                        p1.Y = this.line1.Y1;
                        p2.X = this.line4.X1;
                        p2.Y = this.line4.Y1;
                        p3.X = this.line1.X2;
                        p3.Y = this.line1.Y2;
                        p4.X = this.line2.X2;
                        p4.Y = this.line2.Y2;
                    } else {
                        p1.X = this.line4.X1;
                        p1.Y = this.line4.Y1;
                        p2.X = this.line1.X1;
                        p2.Y = this.line1.Y1;
                        p3.X = this.line2.X2;
                        p3.Y = this.line2.Y2;
                        p4.X = this.line1.X2;
                        p4.Y = this.line1.Y2;
                    }
                }
            } else {
                if (this.line1.X1 < this.line1.X2) {
                    if (this.line2.Y1 < this.line2.Y2) {
                        p1.X = this.line4.X1;
                        p1.Y = this.line4.Y1;
                        p2.X = this.line2.X2;
                        p2.Y = this.line2.Y2;
                        p3.X = this.line1.X1;
                        p3.Y = this.line1.Y1;
                        p4.X = this.line2.X1;
                        p4.Y = this.line2.Y1;
                    } else {
                        p1.X = this.line4.X2;
                        p1.Y = this.line4.Y2;
                        p2.X = this.line2.X1;
                        p2.Y = this.line2.Y1;
                        p3.X = this.line3.X2;
                        p3.Y = this.line3.Y2;
                        p4.X = this.line3.X1;
                        p4.Y = this.line3.Y1;
                    }
                } else {
                    if (this.line2.Y1 < this.line2.Y2) {
                        p1.X = this.line3.X1;
                        p1.Y = this.line3.Y1;
                        p2.X = this.line4.X1;
                        p2.Y = this.line4.Y1;
                        p3.X = this.line1.X2;
                        p3.Y = this.line1.Y2;
                        p4.X = this.line4.X2;
                        p4.Y = this.line4.Y2;
                    } else {
                        p1.X = this.line2.X1;
                        p1.Y = this.line2.Y1;
                        p2.X = this.line1.X1;
                        p2.Y = this.line1.Y1;
                        p3.X = this.line2.X2;
                        p3.Y = this.line2.Y2;
                        p4.X = this.line3.X2;
                        p4.Y = this.line3.Y2;
                    }
                }
            }
            // Converts to normalized coordinates: origin at the corner centroid, y pointing up,
            // one unit per pixscale pixels. With origin (30,30) and pixscale 20, canvas (50,10)
            // becomes (1, 1).
            p1.X = (p1.X - this.originX) / this.pixscale;
            p2.X = (p2.X - this.originX) / this.pixscale;
            p3.X = (p3.X - this.originX) / this.pixscale;
            p4.X = (p4.X - this.originX) / this.pixscale;
            p1.Y = (this.originY - p1.Y) / this.pixscale;
            p2.Y = (this.originY - p2.Y) / this.pixscale;
            p3.Y = (this.originY - p3.Y) / this.pixscale;
            p4.Y = (this.originY - p4.Y) / this.pixscale;
            double grad;
            double intercept;
            double invGrad;
            double invIntercept;
            // The steep pair is written as x = grad·y + intercept, which stays finite for
            // near-vertical edges. Their crossing gives df as y and bf as x. Parallel edges make
            // grad equal invGrad, and the division yields infinity or NaN, which drawGrid and
            // straightenButton_Click reject.
            grad = (p1.X - p3.X) / (p1.Y - p3.Y);
            intercept = p1.X - grad * p1.Y;
            invGrad = (p2.X - p4.X) / (p2.Y - p4.Y);
            invIntercept = p2.X - invGrad * p2.Y;
            this.df = (invIntercept - intercept) / (grad - invGrad);
            this.bf = grad * this.df + intercept;

            // The other pair is written as y = grad·x + intercept, and its crossing gives ae as x
            // and ce as y.
            grad = (p1.Y - p2.Y) / (p1.X - p2.X);
            intercept = p1.Y - grad * p1.X;
            invGrad = (p3.Y - p4.Y) / (p3.X - p4.X);
            invIntercept = p3.Y - invGrad * p3.X;
            this.ae = (invIntercept - intercept) / (grad - invGrad);
            this.ce = grad * this.ae + intercept;

            double a;
            // a is the angle of the (ae, ce) point around the origin, or of the (bf, df) point
            // when otherSide is checked.
            if (this.otherSide.IsChecked == false) {
                a = Math.Atan2(this.ce, this.ae);
            } else {
                a = Math.Atan2(this.df, this.bf);
            }
            // With whScale 1, the grid diagonal direction (1,1) maps far out to ((ae·ef + bf)/(ef
            // + 1), (ce·ef + df)/(ef + 1)), a point on the line through both intersections. ef is
            // picked so that this point's x divided by its y equals tan(π/4 − a); solving ae·ef +
            // bf = tangent·(ce·ef + df) for ef gives this line.
            double tangent = Math.Tan(Math.PI / 4 - a);
            this.ef = (tangent * this.df - this.bf) / (this.ae - tangent * this.ce);
        }

        /// <summary>
        /// Disables the straighten button until drawGrid next completes. The lines are only removed
        /// from the canvas here; the list itself is emptied in drawGrid.
        /// </summary>
        private void clearGrid() {
            this.straightenButton.IsEnabled = false;
            if (this.gridLines.Count == 0) { return; }
            foreach (var l in this.gridLines) {
                this.MyCanvas.Children.Remove(l);
            }
        }

        /// <summary>
        /// Draws 21 light lines at grid x = -1, -0.9, …, 1 spanning grid y from -1 to 1, 21 more in
        /// the other direction, and a thick rectangle at ±modX, ±modY marking what
        /// straightenButton_Click outputs, all shifted by sx and sy. The coefficient and sx, sy
        /// code must stay identical to straightenButton_Click's for the saved image to match the
        /// grid.
        /// </summary>
        private void drawGrid() {
            this.clearGrid();
            this.gridLines.Clear();
            double cy, co, ca, cb, cc;
            cc = this.ef * this.zoom * this.whScale;
            cb = this.bf * this.zoom;
            ca = this.df * this.zoom;
            cy = this.ae * cc;
            co = this.ce * cc;
            // Bad coefficients, such as those from parallel edges, return here with the button
            // still disabled by clearGrid.
            if (Double.IsNaN(cy) || Double.IsNaN(cb) || Double.IsNaN(co) || Double.IsNaN(ca) || Double.IsNaN(cc) || Double.IsNaN(this.zoom)) {
                return;
            }
            if (Double.IsInfinity(cy) || Double.IsInfinity(cb) || Double.IsInfinity(co) || Double.IsInfinity(ca) || Double.IsInfinity(cc) || Double.IsInfinity(this.zoom)) {
                return;
            }

            Line gridLine;
            double x, y, sx, sy;
            double offX = this.offsetX / this.pixscale;
            double offY = -this.offsetY / this.pixscale;
            sx = (ca * offX - cb * offY) / ((this.zoom * co - ca * cc) * offX + (cb * cc - cy * this.zoom) * offY + ca * cy - cb * co);
            sy = (co * offX - cy * offY) / ((ca * cc - this.zoom * co) * offX + (cy * this.zoom - cb * cc) * offY + cb * co - ca * cy);
            try {
                for (int c = 0; c < 21; c++) {
                    gridLine = new Line();
                    // (c - 10)/10 steps from -1 to 1 by 0.1 as c runs from 0 to 20.
                    x = (c - 10) / 10.0 + sx;
                    y = -1.0 + sy;
                    gridLine.X1 = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
                    gridLine.Y1 = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
                    y = 1.0 + sy;
                    gridLine.X2 = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
                    gridLine.Y2 = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
                    // Same conversion to canvas pixels as in straightenButton_Click: scale, shift
                    // to the origin and flip y.
                    gridLine.X1 = gridLine.X1 * this.pixscale + this.originX;
                    gridLine.X2 = gridLine.X2 * this.pixscale + this.originX;
                    gridLine.Y1 = this.originY - gridLine.Y1 * this.pixscale;
                    gridLine.Y2 = this.originY - gridLine.Y2 * this.pixscale;
                    gridLine.Stroke = Brushes.LightGreen;
                    this.MyCanvas.Children.Add(gridLine);
                    this.gridLines.Add(gridLine);
                }
                for (int c = 0; c < 21; c++) {
                    gridLine = new Line();
                    y = (c - 10) / 10.0 + sy;
                    x = -1.0 + sx;
                    gridLine.X1 = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
                    gridLine.Y1 = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
                    x = 1.0 + sx;
                    gridLine.X2 = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
                    gridLine.Y2 = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
                    gridLine.X1 = gridLine.X1 * this.pixscale + this.originX;
                    gridLine.X2 = gridLine.X2 * this.pixscale + this.originX;
                    gridLine.Y1 = this.originY - gridLine.Y1 * this.pixscale;
                    gridLine.Y2 = this.originY - gridLine.Y2 * this.pixscale;
                    gridLine.Stroke = Brushes.LightGreen;
                    this.MyCanvas.Children.Add(gridLine);
                    this.gridLines.Add(gridLine);
                }
                double modX, modY;
                if (this.aspectRatio > 0) {
                    modY = 1;
                    modX = 1 - this.aspectRatio;
                } else {
                    modX = 1;
                    modY = 1 + this.aspectRatio;
                }
                // sign takes -1 and then 1, giving the two border edges along grid y at x = ∓modX.
                for (int sign = -1; sign < 2; sign += 2) {
                    gridLine = new Line();
                    x = sign * modX + sx;
                    y = -modY + sy;
                    gridLine.X1 = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
                    gridLine.Y1 = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
                    y = modY + sy;
                    gridLine.X2 = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
                    gridLine.Y2 = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
                    gridLine.X1 = gridLine.X1 * this.pixscale + this.originX;
                    gridLine.X2 = gridLine.X2 * this.pixscale + this.originX;
                    gridLine.Y1 = this.originY - gridLine.Y1 * this.pixscale;
                    gridLine.Y2 = this.originY - gridLine.Y2 * this.pixscale;
                    gridLine.Stroke = Brushes.Green;
                    gridLine.StrokeThickness = 2;
                    this.MyCanvas.Children.Add(gridLine);
                    this.gridLines.Add(gridLine);
                }
                // These are the two border edges along grid x, at y = ∓modY.
                for (int sign = -1; sign < 2; sign += 2) {
                    gridLine = new Line();
                    x = -modX + sx;
                    y = sign * modY + sy;
                    gridLine.X1 = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
                    gridLine.Y1 = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
                    x = modX + sx;
                    gridLine.X2 = (cy * x + cb * y) / (cc * x + this.zoom * y + 1);
                    gridLine.Y2 = (co * x + ca * y) / (cc * x + this.zoom * y + 1);
                    gridLine.X1 = gridLine.X1 * this.pixscale + this.originX;
                    gridLine.X2 = gridLine.X2 * this.pixscale + this.originX;
                    gridLine.Y1 = this.originY - gridLine.Y1 * this.pixscale;
                    gridLine.Y2 = this.originY - gridLine.Y2 * this.pixscale;
                    gridLine.Stroke = Brushes.Green;
                    gridLine.StrokeThickness = 2;
                    this.MyCanvas.Children.Add(gridLine);
                    this.gridLines.Add(gridLine);
                }
            }
            catch (Exception) {
                // Any exception while building the lines leaves the button disabled.
                this.straightenButton.IsEnabled = false;
                return;
            }
            // Only a grid drawn to completion enables straightening.
            this.straightenButton.IsEnabled = true;

        }

        /// <summary>
        /// A corner handle moves the start of its outgoing line and the end of its incoming one;
        /// corner12, for example, sets line2's start and line1's end. The center handle shifts
        /// every line end, and the gridcenter handle only changes the offset. Afterwards the origin
        /// is recomputed and the markers that aren't being dragged follow it.
        /// </summary>
        private void MyCanvas_MouseMove(object sender, MouseEventArgs e) {
            if (this.dragging == DragElement.none) {
                return;
            }
            var pos = e.GetPosition(this.MyCanvas);
            switch(this.dragging) {
            case DragElement.corner41:
                this.line1.X1 = pos.X;
                this.line4.X2 = pos.X;
                this.line1.Y1 = pos.Y;
                this.line4.Y2 = pos.Y;
                break;
            case DragElement.corner12:
                this.line2.X1 = pos.X;
                this.line1.X2 = pos.X;
                this.line2.Y1 = pos.Y;
                this.line1.Y2 = pos.Y;
                break;
            case DragElement.corner23:
                this.line3.X1 = pos.X;
                this.line2.X2 = pos.X;
                this.line3.Y1 = pos.Y;
                this.line2.Y2 = pos.Y;
                break;
            case DragElement.corner34:
                this.line4.X1 = pos.X;
                this.line3.X2 = pos.X;
                this.line4.Y1 = pos.Y;
                this.line3.Y2 = pos.Y;
                break;
            case DragElement.center:
                // dx and dy are the pointer's distance from the handle's centre, which the
                // previous move placed at the pointer. The whole quadrilateral therefore moves by
                // the pointer's travel since then.
                var dx = pos.X - (Canvas.GetLeft(this.draggedObject) + this.draggedObject.Width / 2);
                var dy = pos.Y - (Canvas.GetTop(this.draggedObject) + this.draggedObject.Height / 2);
                this.line1.X1 += dx;
                this.line1.Y1 += dy;
                this.line2.X1 += dx;
                this.line2.Y1 += dy;
                this.line3.X1 += dx;
                this.line3.Y1 += dy;
                this.line4.X1 += dx;
                this.line4.Y1 += dy;
                this.line1.X2 += dx;
                this.line1.Y2 += dy;
                this.line2.X2 += dx;
                this.line2.Y2 += dy;
                this.line3.X2 += dx;
                this.line3.Y2 += dy;
                this.line4.X2 += dx;
                this.line4.Y2 += dy;
                // All four corner handles are repositioned here, since none of them is the dragged
                // object.
                Canvas.SetLeft(this.corner41, this.line1.X1 - this.corner41.Width / 2);
                Canvas.SetTop(this.corner41, this.line1.Y1 - this.corner41.Height / 2);
                Canvas.SetLeft(this.corner12, this.line2.X1 - this.corner12.Width / 2);
                Canvas.SetTop(this.corner12, this.line2.Y1 - this.corner12.Height / 2);
                Canvas.SetLeft(this.corner23, this.line3.X1 - this.corner23.Width / 2);
                Canvas.SetTop(this.corner23, this.line3.Y1 - this.corner23.Height / 2);
                Canvas.SetLeft(this.corner34, this.line4.X1 - this.corner34.Width / 2);
                Canvas.SetTop(this.corner34, this.line4.Y1 - this.corner34.Height / 2);
                break;
            case DragElement.gridcenter:
                // The offset is taken against the current origin, which the recompute below leaves
                // unchanged because no corner moves.
                this.offsetX = pos.X - this.originX;
                this.offsetY = pos.Y - this.originY;
                break;
            }

            this.originX = (this.line1.X1 + this.line2.X1 + this.line3.X1 + this.line4.X1) / 4;
            this.originY = (this.line1.Y1 + this.line2.Y1 + this.line3.Y1 + this.line4.Y1) / 4;
            // gridcenter keeps its offset from the moving origin. The dragged handle itself is
            // placed at the pointer at the end.
            if (this.dragging != DragElement.gridcenter) {
                Canvas.SetLeft(this.gridcenter, this.originX + this.offsetX - this.gridcenter.Width / 2);
                Canvas.SetTop(this.gridcenter, this.originY + this.offsetY - this.gridcenter.Height / 2);
            }
            if (this.dragging != DragElement.center) {
                Canvas.SetLeft(this.center, this.originX - this.center.Width / 2);
                Canvas.SetTop(this.center, this.originY - this.center.Height / 2);
            }
            Canvas.SetLeft(this.draggedObject, pos.X - this.draggedObject.Width / 2);
            Canvas.SetTop(this.draggedObject, pos.Y - this.draggedObject.Height / 2);
        }

        /// <summary>
        /// Maps the clicked ellipse's Name to a DragElement; an unrecognised name leaves dragging
        /// as it was. A visible grid is removed for the drag, and the canvas captures the mouse so
        /// that moves keep reaching MyCanvas_MouseMove.
        /// </summary>
        private void corner_MouseDown(object sender, MouseButtonEventArgs e) {
            this.draggedObject = (Ellipse)sender;
            var name = ((Ellipse)sender).Name;
            switch (name) {
            case "corner41":
                this.dragging = DragElement.corner41;
                break;
            case "corner12":
                this.dragging = DragElement.corner12;
                break;
            case "corner23":
                this.dragging = DragElement.corner23;
                break;
            case "corner34":
                this.dragging = DragElement.corner34;
                break;
            case "center":
                this.dragging = DragElement.center;
                break;
            case "gridcenter":
                this.dragging = DragElement.gridcenter;
                break;

            }
            if (this.showGrid.IsChecked == true) {
                this.clearGrid();
            }
            this.MyCanvas.CaptureMouse();
        }

        private void MyCanvas_MouseLeave(object sender, MouseEventArgs e) {
            // Leaving the canvas ends the drag without recalculating, so a grid removed at
            // mouse-down stays off until the next mouse-up or grid toggle.
            this.dragging = DragElement.none;
            this.MyCanvas.ReleaseMouseCapture();
        }

        private void MyCanvas_MouseUp(object sender, MouseButtonEventArgs e) {
            this.dragging = DragElement.none;
            this.MyCanvas.ReleaseMouseCapture();
            // The intersections are recalculated from the new corners before redrawing, which
            // re-enables straightening if drawing completes.
            if (this.showGrid.IsChecked == true) {
                this.calculateGrid();
                this.drawGrid();
            }
        }

        private void showGrid_Checked(object sender, RoutedEventArgs e) {
            // Calculation must come first, because drawGrid reads ae, ce, bf, df and ef.
            this.calculateGrid();
            this.drawGrid();
            this.gridcenter.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// none is the idle state; the other names match the ellipse Names tested in
        /// corner_MouseDown.
        /// </summary>
        enum DragElement { corner41, corner12, corner23, corner34, center, gridcenter, none }
    }
}
