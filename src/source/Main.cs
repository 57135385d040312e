/*
 * Shows a two-axis bubble level and a light meter in a fixed-layout form. A timer polls the G
 * sensor and the light sensor. When a reading moves past a threshold, it subtracts the stored
 * calibration offset and invalidates the form. OnPaint then redraws the tubes, pointers, guide
 * lines and text into an off-screen bitmap and copies that bitmap to the screen. The calibration
 * offset is loaded from the settings class at start-up. The Calibrate menu replaces it with a new
 * sensor reading two seconds after the user confirms. The gvec, lumens and calibration fields are
 * the state shared by the timer handlers and the drawing methods.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;
using Sensors;

namespace WaterLevel
{
    public class Main : System.Windows.Forms.Form
    {
        /// <summary>
        /// Current and previous light readings; the previous one is kept only so the update timer
        /// can measure how far the reading moved.
        /// </summary>
        private double lumens;
        private double lastLumens;

        /// <summary>
        /// Fixed pixel layout, sized for the 480 by 588 client area set in InitializeComponent.
        /// </summary>
        Rectangle yValueContainer = new Rectangle(10, 65, 50, 392);
        Rectangle xValueContainer = new Rectangle(65, 10, 392, 50);
        Rectangle lightValueContainer = new Rectangle(10, 555, 455, 25);

        Rectangle compassContainer = new Rectangle(130, 168, 350, 350);
        Rectangle compassTopContainer = new Rectangle(130, 125, 350, 43);

        /// <summary>
        /// These four are derived from the bitmap sizes in the constructor; the pointer rectangles
        /// are repositioned on every paint.
        /// </summary>
        Rectangle horiTubeContainer;
        Rectangle veriTubeContainer;
        Rectangle horiPointerContainer;
        Rectangle veriPointerContainer;

        Pen line = new Pen(Color.Blue, 3);
        Pen redLine = new Pen(Color.Red, 2);
        Pen smallline = new Pen(Color.Blue, 2);
        Image horiTube = new Bitmap(PictureResources.horizontaltube);
        Image veriTube = new Bitmap(PictureResources.verticaltube);
        Image horiPointer = new Bitmap(PictureResources.pointer);
        Image veriPointer = new Bitmap(PictureResources.veripointer);
        Image compass = new Bitmap(PictureResources.compass);
        Image compassTop = new Bitmap(PictureResources.compass_top);
        SolidBrush solidBrush = new SolidBrush(Color.DarkCyan);
        SolidBrush blackBrush = new SolidBrush(Color.Black);
        Font textFont = new Font("Arial", 12, FontStyle.Regular);
        private settings mainSettings;

        /// <summary>
        /// Off-screen buffer sized once from the client area; a Graphics on it is created and
        /// disposed within each OnPaint call.
        /// </summary>
        private Bitmap bmp;
        private Graphics gOff;

        Sensors.HTCGSensor HTCSensor = new Sensors.HTCGSensor();
        Sensors.HTCLightSensor LightSensor = new Sensors.HTCLightSensor();
        Sensors.HTCGSensorData data;

        /// <summary>
        /// gvec holds the latest reading (offset by calibration once a change is detected),
        /// calibration the stored zero point, and lastGvec the value compared against on the next
        /// tick.
        /// </summary>
        GVector gvec = new GVector();
        GVector calibration = new GVector();
        GVector lastGvec = new GVector();

        private System.Windows.Forms.MainMenu mnMain;
        private System.Windows.Forms.Timer tmrUpdate;
        private System.Windows.Forms.MenuItem miCalibrate;
        private System.Windows.Forms.MenuItem miExit;
        private System.Windows.Forms.Timer tmrCalibrate;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The image-derived rectangles can only be built here because they need the loaded
        /// bitmaps. The buffer is created after InitializeComponent so that ClientRectangle already
        /// has the form's size.
        /// </summary>
        public Main()
        {
            InitializeComponent();
            smallline.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;

            horiTubeContainer = new Rectangle(0, 0, horiTube.Width, horiTube.Height);
            veriTubeContainer = new Rectangle(0, 70, veriTube.Width, veriTube.Height);
            horiPointerContainer = new Rectangle(horiTubeContainer.X + horiTubeContainer.Width / 2, horiTubeContainer.Y + horiTubeContainer.Height / 2, horiPointer.Width, horiPointer.Height);
            veriPointerContainer = new Rectangle(veriTubeContainer.X + veriTubeContainer.Width / 2, veriTubeContainer.Y + veriTubeContainer.Height / 2, veriPointer.Width, veriPointer.Height);

            mainSettings = new settings();
            calibration = mainSettings.Calibration;
            bmp = new Bitmap(this.ClientRectangle.Width, this.ClientRectangle.Height);
        }

        /// <summary>
        /// Double buffering: everything is drawn into bmp and copied in one DrawImage, so the
        /// screen never shows a half-drawn frame. The draw order matters because pointers must sit
        /// on top of the tubes, and text on top of everything.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            gOff = System.Drawing.Graphics.FromImage(bmp);
            gOff.FillRectangle(new SolidBrush(Color.White), 0, 0, bmp.Width, bmp.Height);

            this.drawContainers(gOff);
            this.drawBars(gOff);
            this.drawLines(gOff);
            this.drawText(gOff);

            e.Graphics.DrawImage(bmp, 0, 0, ClientRectangle, GraphicsUnit.Pixel);

            gOff.Dispose();
        }

        /// <summary>
        /// Left empty so the background is not erased before OnPaint, which already fills the whole
        /// buffer white; erasing first would cause flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            //do nothing!
        }

        /// <summary>
        /// The light bar is lumens/2 pixels wide, capped at the container width; for example, 300
        /// lumens gives 150 px, and any reading of 910 or more fills the whole 455 px.
        /// </summary>
        private void drawBars(Graphics g)
        {
            g.FillRectangle(solidBrush, lightValueContainer.X, lightValueContainer.Y, Math.Min((int)(lumens / 2.0), lightValueContainer.Width), lightValueContainer.Height);

            // Pixels of exactly this color in the bitmaps are treated as transparent when drawn.
            ImageAttributes imageAttr = new ImageAttributes();
            imageAttr.SetColorKey(Color.FromArgb(255, 0, 255), Color.FromArgb(255, 0, 255));

            // The pointer starts centred in the tube and moves by the truncated value of gvec*100
            // divided by 4. For example, X = 0.4 gives 40/4 = 10 px right, and X = -0.1 gives
            // -10/4 = -2 px. Math.Min keeps the pointer's left or top edge from passing the tube's
            // far end.
            horiPointerContainer.X = Math.Min(horiTubeContainer.Right, horiTubeContainer.Right - horiTubeContainer.Width / 2 - horiPointer.Width / 2 + (int)(gvec.X * 100) / 4);
            horiPointerContainer.Y = horiTubeContainer.Bottom - horiTubeContainer.Height / 2 - horiPointer.Height / 2;

            veriPointerContainer.X = veriTubeContainer.Right - veriTubeContainer.Width / 2 - veriPointer.Width / 2;
            veriPointerContainer.Y = Math.Min(veriTubeContainer.Bottom, veriTubeContainer.Bottom - veriTubeContainer.Height / 2 - veriPointer.Height / 2 + (int)(gvec.Y * 100) / 4);

            g.DrawImage(horiPointer, horiPointerContainer, 0, 0, horiPointer.Width, horiPointer.Height, GraphicsUnit.Pixel, imageAttr);
            g.DrawImage(veriPointer, veriPointerContainer, 0, 0, veriPointer.Width, veriPointer.Height, GraphicsUnit.Pixel, imageAttr);

            // A 30 px disc is centred on the compass (hence the -15) and pushed 13 px per unit
            // against the tilt; X = 1 moves it 13 px left.
            g.FillEllipse(solidBrush, compassContainer.Right - compassContainer.Width / 2 - 15 + (int)(gvec.X * -13), compassContainer.Bottom - compassContainer.Height / 2 - 15 + (int)(gvec.Y * -13), 30, 30);
        }

        private void drawText(Graphics g)
        {
            String lumensString;
            String ycorrect;
            String xcorrect;

            // Angles are shown as the vector component times ten with one decimal, so Y = 0.25
            // displays as 2.5°; lumens are rounded up to a whole number.
            lumensString = Math.Ceiling(this.lumens) + " lumens";
            ycorrect = (gvec.Y * 10).ToString("F1");
            xcorrect = (gvec.X * 10).ToString("F1");

            System.Drawing.SizeF t;
            System.Drawing.SizeF tx;
            System.Drawing.SizeF ty;

            t = g.MeasureString(lumensString, textFont);
            tx = g.MeasureString(xcorrect, textFont);
            ty = g.MeasureString(ycorrect, textFont);

            // Each label is centred on its widget using its measured size; the x-value sits 44 px
            // below the horizontal tube's centre.
            g.DrawString(ycorrect + '°', textFont, blackBrush, veriTubeContainer.Right - 5, (veriTubeContainer.Bottom - veriTubeContainer.Height / 2 - tx.Height / 2)); //y-value
            g.DrawString(xcorrect + '°', textFont, blackBrush, horiTubeContainer.Right - horiTubeContainer.Width / 2 - ty.Width / 2, (horiTubeContainer.Bottom - horiTubeContainer.Height / 2 - ty.Height / 2 + 44)); //x-value
            g.DrawString(lumensString, textFont, blackBrush, lightValueContainer.Right - lightValueContainer.Width / 2 - t.Width / 2, lightValueContainer.Bottom - lightValueContainer.Height / 2 - t.Height / 2); //lux
        }

        /// <summary>
        /// Draws red guide marks 15 px either side of each tube's centre, inset 10 px from the tube
        /// edges. They frame the zone where the pointer reads as level.
        /// </summary>
        private void drawLines(Graphics g)
        {
            g.DrawLine(redLine, veriTubeContainer.Right - veriTubeContainer.Width + 10, veriTubeContainer.Bottom - veriTubeContainer.Height / 2 + 15, veriTubeContainer.Right - 10, veriTubeContainer.Bottom - veriTubeContainer.Height / 2 + 15);
            g.DrawLine(redLine, veriTubeContainer.Right - veriTubeContainer.Width + 10, veriTubeContainer.Bottom - veriTubeContainer.Height / 2 - 15, veriTubeContainer.Right - 10, veriTubeContainer.Bottom - veriTubeContainer.Height / 2 - 15);
            g.DrawLine(redLine, horiTubeContainer.Right - horiTubeContainer.Width / 2 - 15, horiTubeContainer.Bottom - horiTubeContainer.Height + 10, horiTubeContainer.Right - horiTubeContainer.Width / 2 - 15, horiTubeContainer.Bottom - 10);
            g.DrawLine(redLine, horiTubeContainer.Right - horiTubeContainer.Width / 2 + 15, horiTubeContainer.Bottom - horiTubeContainer.Height + 10, horiTubeContainer.Right - horiTubeContainer.Width / 2 + 15, horiTubeContainer.Bottom - 10);
        }

        private void drawContainers(Graphics g)
        {
            ImageAttributes imageAttr = new ImageAttributes();
            imageAttr.SetColorKey(Color.FromArgb(255, 0, 255), Color.FromArgb(255, 0, 255));

            g.DrawImage(horiTube, horiTubeContainer, 0, 0, horiTube.Width, horiTube.Height, GraphicsUnit.Pixel, imageAttr);
            g.DrawImage(veriTube, veriTubeContainer, 0, 0, veriTube.Width, veriTube.Height, GraphicsUnit.Pixel, imageAttr);
            g.DrawImage(compassTop, compassTopContainer, 0, 0, compassTop.Width, compassTop.Height, GraphicsUnit.Pixel, imageAttr);
            g.DrawImage(compass, compassContainer, 0, 0, compass.Width, compass.Height, GraphicsUnit.Pixel, imageAttr);
            g.DrawRectangle(line, lightValueContainer);
        }

        /// <summary>
        /// Repaints only when X or Y moves by more than 0.1 or the light reading moves by more than
        /// 10. For example, X going from 0.30 to 0.45 triggers a repaint, and 0.30 to 0.35 does
        /// not.
        /// </summary>
        private void tmrUpdate_Tick(object sender, System.EventArgs e)
        {
            gvec = HTCSensor.GetGVector();
            lumens = LightSensor.GetLumens();
            data = HTCSensor.GetRawSensorData();
            if (Math.Abs(gvec.X - lastGvec.X) > 0.1 || Math.Abs(gvec.Y - lastGvec.Y) > 0.1 || Math.Abs(lumens - lastLumens) > 10)
            {
                // Invalidate only queues a paint, so the calibration subtraction that follows
                // still happens before OnPaint reads gvec.
                this.Invalidate();

                gvec.X = gvec.X - this.calibration.X;
                gvec.Y = gvec.Y - this.calibration.Y;

            }
            lastGvec = gvec;
            lastLumens = lumens;
        }

        /// <summary>
        /// Releases the light sensor when the form closes.
        /// </summary>
        private void Main_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            LightSensor.Dispose();
            LightSensor = null;
        }

        private void miExit_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Cancel is the default button. Only OK arms the two-second timer, giving the user time to
        /// set the device down.
        /// </summary>
        private void miCalibrate_Click(object sender, System.EventArgs e)
        {
            if (DialogResult.OK == MessageBox.Show("Please lay down the pda on a flat surface and dont move it.\nAfter 2 seconds the calibration will take place\nPress OK to continue.", "Calibration", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2))
            {
                this.tmrCalibrate.Enabled = true;
            }
        }

        private void tmrCalibrate_Tick(object sender, System.EventArgs e)
        {
            // Disabled first so the timer fires only once per calibration request.
            this.tmrCalibrate.Enabled = false;
            MessageBox.Show("Calibration is done!", "Calibration", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            // MessageBox.Show blocks, so this reading is taken after the user dismisses the
            // message. It becomes the new zero point and is written to the settings file
            // immediately.
            gvec = HTCSensor.GetGVector();
            calibration = gvec;

            mainSettings.Calibration = calibration;
            mainSettings.save();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the menu and both timers and fixes the form at a 480 by 588 client size,
        /// maximized. The update timer is enabled from the start, and the calibration timer stays
        /// off until the menu arms it.
        /// </summary>
        private void InitializeComponent()
        {
            this.mnMain = new System.Windows.Forms.MainMenu();
            this.miCalibrate = new System.Windows.Forms.MenuItem();
            this.miExit = new System.Windows.Forms.MenuItem();
            this.tmrUpdate = new System.Windows.Forms.Timer();
            this.tmrCalibrate = new System.Windows.Forms.Timer();
            this.SuspendLayout();
            // 
            // mnMain
            // 
            this.mnMain.MenuItems.Add(this.miCalibrate);
            this.mnMain.MenuItems.Add(this.miExit);
            // 
            // miCalibrate
            // 
            this.miCalibrate.Text = "Calibrate";
            this.miCalibrate.Click += new System.EventHandler(this.miCalibrate_Click);
            // 
            // miExit
            // 
            this.miExit.Text = "Exit";
            this.miExit.Click += new System.EventHandler(this.miExit_Click);
            // 
            // tmrUpdate
            // 
            this.tmrUpdate.Enabled = true;
            this.tmrUpdate.Tick += new System.EventHandler(this.tmrUpdate_Tick);
            // 
            // tmrCalibrate
            // 
            this.tmrCalibrate.Interval = 2000;
            this.tmrCalibrate.Tick += new System.EventHandler(this.tmrCalibrate_Tick);
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(480, 588);
            this.Location = new System.Drawing.Point(0, 0);
            this.Menu = this.mnMain;
            this.MinimizeBox = false;
            this.Name = "Main";
            this.Text = "WaterLevel";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Main_Closing);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Directory of the calling assembly's code base.
        /// </summary>
        public static string fullAppName = System.Reflection.Assembly.GetCallingAssembly().GetName().CodeBase;
        public static string fullAppPath = System.IO.Path.GetDirectoryName(fullAppName);
    }

    static class Program
    {
        /// <summary>
        /// Entry point; runs the level form on the message loop until it closes.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            Application.Run(new Main());
        }
    }
}
