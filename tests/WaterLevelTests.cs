/*
 * Drives the water-level form and its settings class through reflection, feeding sensor readings
 * through the file that the sensor library reads at each call. Tests run one at a time because
 * they share one settings file, one readings file and the process-wide SENSORS_FILE variable. Each
 * test's Main sees readings only through Tick or by writing the readings file before construction,
 * and message boxes are answered by arming Answer just before the call that opens them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Sensors;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaterLevel.Tests
{
    public class WaterLevelTests
    {
        /// <summary>
        /// Static so that every test deletes and checks the same path that settings reads and
        /// writes.
        /// </summary>
        static readonly string SettingsFile = Path.Combine(settings.fullAppPath, "settings.xml");
        /// <summary>
        /// GetTempFileName creates the file empty, so until a test writes to it every reading
        /// parses as 0.
        /// </summary>
        static readonly string SensorsFile = Path.GetTempFileName();

        public WaterLevelTests()
        {
            // xUnit builds a new instance per test, so each test starts with no saved calibration;
            // File.Delete does not throw when the file is absent.
            File.Delete(SettingsFile);
            Environment.SetEnvironmentVariable("SENSORS_FILE", SensorsFile);
        }

        static object Field(object o, string name)
        {
            // A wrong or misspelled name makes GetField return null, so the call ends in a
            // NullReferenceException rather than a clear message.
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static void Call(object o, string name, params object[] args)
        {
            // Invoke wraps any exception the handler throws in a TargetInvocationException.
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        // Reads the sensors file, then paints the form into a bitmap.
        static Bitmap Tick(Main form, string readings)
        {
            File.WriteAllText(SensorsFile, readings);
            Call(form, "tmrUpdate_Tick", form, EventArgs.Empty);
            // Same size as the form's client area, so pixel positions match what the form draws.
            Bitmap shot = new Bitmap(480, 588);
            using (Graphics g = Graphics.FromImage(shot))
                Call(form, "OnPaint", new PaintEventArgs(g, form.ClientRectangle));
            return shot;
        }

        static bool IsDarkCyan(Bitmap shot, int x, int y)
        {
            return shot.GetPixel(x, y).ToArgb() == Color.DarkCyan.ToArgb();
        }

        // Answers the next message box that opens over the form.
        static void Answer(DialogResult answer)
        {
            Timer timer = new Timer();
            timer.Interval = 100;
            // A Windows Forms timer fires only while a message loop runs, which the modal box
            // opened by the next call supplies.
            timer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms)
                    if (!(open is Main))
                    {
                        // Disposed before answering so it answers one box only; the next box needs
                        // another Answer.
                        timer.Dispose();
                        open.DialogResult = answer;
                        return;
                    }
            };
            timer.Start();
        }

        [Fact]
        public void CalibrationIsSavedAndLoadedBack()
        {
            settings first = new settings();
            // Constructing settings writes the file at once, with a zero calibration.
            Assert.True(File.Exists(SettingsFile));
            Assert.Equal(new GVector(), first.Calibration);

            GVector cal = new GVector();
            cal.X = 1.5;
            cal.Y = -0.25;
            cal.Z = 9.75;
            first.Calibration = cal;
            first.save();
            Assert.Equal(cal, new settings().Calibration);
        }

        [Fact]
        public void SpiritLevelShowsTiltLessCalibration()
        {
            settings saved = new settings();
            GVector cal = new GVector();
            cal.X = 1.5;
            cal.Y = 0.8;
            saved.Calibration = cal;
            saved.save();

            using (Main form = new Main())
            {
                Assert.Equal(new Size(480, 588), form.ClientSize);
                // Tilt is reading less calibration: X 2.5 - 1.5 = 1.0, Y -1.2 - 0.8 = -2.0, so the
                // bubble sits at (305 - 13, 343 + 26).
                Bitmap shot = Tick(form, "2.5 -1.2 9.5 0");
                GVector tilt = (GVector)Field(form, "gvec");
                Assert.Equal(1.0, tilt.X, 6);
                Assert.Equal(-2.0, tilt.Y, 6);
                // the bubble's centre: the dial's centre moved by -13 pixels a unit of tilt
                Assert.True(IsDarkCyan(shot, 305 - 13, 343 + 26));
            }
        }

        [Fact]
        public void LightBarIsHalfTheLumensUpTo455Pixels()
        {
            using (Main form = new Main())
            {
                // 300 lumens halves to 150 pixels from x = 10, so column 158 is filled and 162 is
                // not.
                Bitmap shot = Tick(form, "0 0 0 300");
                Assert.True(IsDarkCyan(shot, 10 + 148, 557));
                Assert.False(IsDarkCyan(shot, 10 + 152, 557));

                // 2000 lumens would give 1000 pixels but stops at 455, ending at column 464.
                shot = Tick(form, "0 0 0 2000");
                Assert.True(IsDarkCyan(shot, 10 + 454, 557));
                Assert.False(IsDarkCyan(shot, 470, 557));
            }
        }

        [Fact]
        public void CalibrateTakesTheCurrentVectorAfterConfirmation()
        {
            File.WriteAllText(SensorsFile, "0.7 -0.4 9.8 0");
            using (Main form = new Main())
            {
                Timer wait = (Timer)Field(form, "tmrCalibrate");

                // Cancel must leave the two-second wait off.
                Answer(DialogResult.Cancel);
                Call(form, "miCalibrate_Click", form, EventArgs.Empty);
                Assert.False(wait.Enabled);

                Answer(DialogResult.OK);
                Call(form, "miCalibrate_Click", form, EventArgs.Empty);
                Assert.True(wait.Enabled);
                Assert.Equal(2000, wait.Interval);

                Answer(DialogResult.OK);
                // Confirming the tick takes the current vector, saves it and stops the wait.
                Call(form, "tmrCalibrate_Tick", form, EventArgs.Empty);
                Assert.False(wait.Enabled);
                GVector cal = new settings().Calibration;
                Assert.Equal(0.7, cal.X, 6);
                Assert.Equal(-0.4, cal.Y, 6);
                Assert.Equal(cal, (GVector)Field(form, "calibration"));
            }
        }

        [Fact]
        public void ExitClosesTheFormAndReleasesTheLightSensor()
        {
            Main form = new Main();
            form.Show();
            Call(form, "miExit_Click", form, EventArgs.Empty);
            Assert.True(form.IsDisposed);
            // Exit must dispose the form and drop its light sensor.
            Assert.Null(Field(form, "LightSensor"));
        }
    }
}
