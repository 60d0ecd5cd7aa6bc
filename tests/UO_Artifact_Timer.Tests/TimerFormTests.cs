/*
 * xUnit tests that drive TimerForm through its private menu items and fields by reflection, pump
 * the WinForms message loop, and read back the XML config file beside the executable. The
 * constructor and Dispose delete that file, so each test starts without one. Forms made by Start
 * are kept in a list so Dispose can stop their timers and dispose them. Modal boxes are answered
 * by a helper timer that polls Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace UOArtifactTimer.Tests {

	public class TimerFormTests : IDisposable {

		private const string SoundResource = "UOArtifactTimer.UOArtifactTimerSound.wav";
		private readonly string configFilePath = Path.Combine(Application.StartupPath, "UOArtifactTimerConfig.xml");
		/// <summary>
		/// Only forms added here are disposed after the test
		/// </summary>
		private readonly List<TimerForm> forms = new List<TimerForm>();

		public TimerFormTests() {
			// File.Delete does not throw when the file is absent
			File.Delete(this.configFilePath);
		}

		// The form's timer is not in its components: stop it, or it ticks on in later tests
		public void Dispose() {
			foreach(TimerForm form in this.forms) {
				Field<System.Windows.Forms.Timer>(form, "timer").Dispose();
				form.Dispose();
			}
			File.Delete(this.configFilePath);
		}

		/// <summary>
		/// Built by concatenation, so the values must not contain XML markup characters
		/// </summary>
		private void WriteConfig(string timerLength, string repeat) {
			File.WriteAllText(this.configFilePath, "<Root><Timer><TimerLength>" + timerLength +
				"</TimerLength><Repeat>" + repeat + "</Repeat></Timer></Root>");
		}

		private string ConfigValue(string name) {
			XmlDocument config = new XmlDocument();
			config.Load(this.configFilePath);
			// A missing element makes SelectSingleNode return null and InnerText throw
			return config.SelectSingleNode("/Root/Timer/" + name).InnerText;
		}

		// As Main: a new TimerForm, shown by the message loop
		private TimerForm Start() {
			TimerForm form = new TimerForm();
			this.forms.Add(form);
			form.Show();
			return form;
		}

		private static T Field<T>(TimerForm form, string name) {
			// GetField returns null for a renamed field, which turns into a NullReferenceException
			// here
			return (T)typeof(TimerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private static void Click(TimerForm form, string menuItem) {
			// PerformClick runs the menu's Click handler synchronously
			Field<MenuItem>(form, menuItem).PerformClick();
		}

		private static void PumpUntil(Func<bool> done) {
			// On timeout it returns quietly and leaves the failure to the asserts that follow
			DateTime end = DateTime.Now.AddSeconds(10);
			while(!done() && DateTime.Now < end) {
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		// Answers the first modal box or dialog that opens beside the TimerForm
		private static System.Windows.Forms.Timer Answer(Action<Form> answer) {
			// A WinForms timer still ticks while a modal box runs its own message loop, so it can
			// reach the box; it is stopped before answering so the answer runs only once
			System.Windows.Forms.Timer answering = new System.Windows.Forms.Timer();
			answering.Interval = 100;
			answering.Tick += delegate {
				// The most recently opened form that is not a TimerForm
				Form box = Application.OpenForms.Cast<Form>().LastOrDefault(f => !(f is TimerForm));
				if(box != null) {
					answering.Stop();
					answer(box);
				}
			};
			answering.Start();
			return answering;
		}

		[Fact]
		public void StartWritesTheDefaultConfigTakesAnExistingOneAndReplacesABrokenOne() {
			TimerForm defaults = Start();
			Assert.Equal(902, defaults.TimerLength);
			Assert.True(Field<MenuItem>(defaults, "menuItemRepeat").Checked);
			Assert.Equal("902", ConfigValue("TimerLength"));
			Assert.Equal("true", ConfigValue("Repeat"));

			WriteConfig("5", "false");
			TimerForm configured = Start();
			Assert.Equal(5, configured.TimerLength);
			Assert.False(Field<MenuItem>(configured, "menuItemRepeat").Checked);

			// Malformed XML; the box it raises is closed by the answering timer
			File.WriteAllText(this.configFilePath, "<Root>");
			Form box = null;
			// Started before Start because the modal box keeps Start from returning until it is
			// closed
			Answer(delegate(Form f) { box = f; f.Close(); });
			TimerForm repaired = Start();
			Assert.NotNull(box);
			Assert.Equal(902, repaired.TimerLength);
			Assert.Equal("902", ConfigValue("TimerLength"));
		}

		[Theory]
		[InlineData("true")]
		[InlineData("false")]
		public void TimerEndShowsTheTimePlaysTheSoundAndRepeatsOrStops(string repeat) {
			// A one-second length lets the countdown end well inside the ten seconds of PumpUntil
			WriteConfig("1", repeat);
			TimerForm form = Start();
			// Hides the window so its reappearing marks the end of the countdown
			Click(form, "menuItemShowTime");
			Form box = null;
			// Records any box that opens at the end; none is expected
			System.Windows.Forms.Timer answering = Answer(delegate(Form f) { box = f; f.Close(); });
			PumpUntil(() => form.Visible);
			answering.Dispose();
			Assert.Null(box);
			Assert.True(form.Visible);
			Assert.True(Field<MenuItem>(form, "menuItemShowTime").Checked);
			Assert.Equal(repeat == "true", Field<System.Windows.Forms.Timer>(form, "timer").Enabled);
			// With repeat a new end time lies ahead; without it the old one has passed
			Assert.Equal(repeat == "true", Field<DateTime>(form, "timerEndTime") > DateTime.Now);
		}

		[Fact]
		public void PlayWaveFilePlaysAWaveAndRejectsMissingAndOtherFiles() {
			TimerForm.PlayResourceWaveFile(SoundResource, true, false);
			string wave = Path.GetTempFileName();
			try {
				using(Stream sound = typeof(TimerForm).Assembly.GetManifestResourceStream(SoundResource))
				using(Stream file = File.Create(wave)) {
					sound.CopyTo(file);
				}
				// The embedded sound is copied to a real file to test the path overload
				TimerForm.PlayWaveFile(wave, false, false);

				File.WriteAllText(wave, "keine Wave-Datei");
				Exception ex = Assert.Throws<Exception>(() => TimerForm.PlayWaveFile(wave, false, false));
				// The message must quote the path and then give a reason
				Assert.Matches("'" + Regex.Escape(wave) + "': .+$", ex.Message);
			} finally {
				File.Delete(wave);
			}
			// After deletion the file is missing; Assert.Throws needs this exact type
			Assert.Throws<FileNotFoundException>(() => TimerForm.PlayWaveFile(wave, false, false));
		}

		[Fact]
		public void ResetRestartsTheCountdownAfterItStopped() {
			TimerForm form = Start();
			System.Windows.Forms.Timer timer = Field<System.Windows.Forms.Timer>(form, "timer");
			DateTime timerEndTime = Field<DateTime>(form, "timerEndTime");
			timer.Stop();
			// Lets the clock advance so the new end time is strictly later
			Thread.Sleep(50);
			Click(form, "menuItemReset");
			Assert.True(timer.Enabled);
			Assert.True(Field<DateTime>(form, "timerEndTime") > timerEndTime);
		}

		[Fact]
		public void SetTimerTakesAndSavesTheNewLengthOnOkOnly() {
			TimerForm form = Start();
			// Set up before the click, which blocks while the dialog is modal; 2 minutes and 5
			// seconds make 125 seconds
			Answer(delegate(Form dialog) {
				((NumericUpDown)dialog.Controls["numericUpDownMinute"]).Value = 2;
				((NumericUpDown)dialog.Controls["numericUpDownSecond"]).Value = 5;
				((Button)dialog.Controls["okButton"]).PerformClick();
			});
			Click(form, "menuItemSetTimer");
			Assert.Equal(125, form.TimerLength);
			Assert.Equal("125", ConfigValue("TimerLength"));
			// 125 seconds from the click is still more than 120 seconds from now
			Assert.True(Field<DateTime>(form, "timerEndTime") > DateTime.Now.AddSeconds(120));

			// Cancel after changing a value must leave length and file at 125
			Answer(delegate(Form dialog) {
				((NumericUpDown)dialog.Controls["numericUpDownMinute"]).Value = 9;
				((Button)dialog.Controls["cancelButton"]).PerformClick();
			});
			Click(form, "menuItemSetTimer");
			Assert.Equal(125, form.TimerLength);
			Assert.Equal("125", ConfigValue("TimerLength"));
		}

		[Fact]
		public void ShowTimeHidesAndShowsTheWindow() {
			TimerForm form = Start();
			Click(form, "menuItemShowTime");
			Assert.False(form.Visible);
			Assert.False(Field<MenuItem>(form, "menuItemShowTime").Checked);
			Click(form, "menuItemShowTime");
			Assert.True(form.Visible);
			Assert.True(Field<MenuItem>(form, "menuItemShowTime").Checked);
		}

		[Fact]
		public void RepeatTogglesAndSavesTheStatus() {
			TimerForm form = Start();
			Click(form, "menuItemRepeat");
			Assert.False(Field<MenuItem>(form, "menuItemRepeat").Checked);
			Assert.Equal("false", ConfigValue("Repeat"));
			Click(form, "menuItemRepeat");
			Assert.True(Field<MenuItem>(form, "menuItemRepeat").Checked);
			Assert.Equal("true", ConfigValue("Repeat"));
		}

		[Fact]
		public void CloseBoxHidesTheWindowInsteadOfClosingIt() {
			TimerForm form = Start();
			// Close raises the closing event; the form is expected to hide instead
			form.Close();
			Assert.False(form.IsDisposed);
			Assert.False(form.Visible);
			Assert.False(Field<MenuItem>(form, "menuItemShowTime").Checked);
		}

		[Fact]
		public void QuitEndsTheMessageLoop() {
			// Not Start: Application.Run shows the form and runs a real message loop
			TimerForm form = new TimerForm();
			this.forms.Add(form);
			bool quitFailed = false;
			System.Windows.Forms.Timer quit = new System.Windows.Forms.Timer();
			quit.Interval = 300;
			quit.Tick += delegate {
				// The interval doubles as state: the first tick at 300 ms clicks Quit and moves to
				// 10 s; a second tick means the loop survived, so it flags failure and disposes
				// the form to end Run
				if(quit.Interval == 300) {
					quit.Interval = 10000;
					Click(form, "menuItemQuit");
				} else {
					quitFailed = true;
					form.Dispose();
				}
			};
			quit.Start();
			Application.Run(form);
			quit.Dispose();
			Assert.False(quitFailed);
		}
	}
}
