/*
 * Runs a tray countdown: the constructor loads a length in seconds from an XML file beside the
 * executable, writing a default when it is absent or unreadable, sets an end time and starts a
 * one-second timer. Each tick, UpdateTaskBar recomputes the remaining span into ts, redraws the
 * tray icon as a pie and invalidates the form, whose OnPaint prints ts as mm:ss sized to the
 * window. At zero the countdown restarts if Repeat is checked or else stops, and TimerFinished
 * shows the window and plays an embedded wave. Menu items reset, change or repeat the countdown
 * and save changes to the same file.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;

namespace UOArtifactTimer {

	public class TimerForm : Form {

		// Constants for audio output
		private const int SND_ASYNC = 0x0001 ;
		private const int SND_LOOP = 0x0008 ;
		private const int SND_NOSTOP = 0x0010 ;
		private const int SND_NODEFAULT = 0x0002 ;
		private const int SND_MEMORY = 0x0004 ;
		private const int SND_RESSOURCE = 0x00040004 ;

		/// <summary>
		/// Tells FormatMessage to look up the error code in the system message table.
		/// </summary>
		private const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

		[DllImport("user32.dll")]
		static extern bool DestroyIcon(IntPtr hIcon);

		/// <summary>
		/// Two overloads of the same export: one takes a file path, the other a byte array used
		/// together with SND_MEMORY.
		/// </summary>
		[DllImport("winmm.dll", SetLastError=true)]
		private static extern int sndPlaySound(string lpszSound, int fuSound) ;
		
		[DllImport("winmm.dll", SetLastError=true)]
		private static extern bool sndPlaySound(byte[] pbyte, int param) ;
		
		[DllImport("kernel32.dll")]
		static extern int FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, string[] Arguments);
		
		private NotifyIcon notifyIcon;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Absolute moment the countdown reaches zero. UpdateTaskBar derives the remaining time
		/// from it rather than counting ticks, so late ticks do not accumulate drift.
		/// </summary>
		private DateTime timerEndTime;
		/// <summary>
		/// Written by UpdateTaskBar on each tick and read by OnPaint to draw the digits.
		/// </summary>
		private TimeSpan ts;
		private ContextMenu iconContextMenu;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItemAbout;
		private System.Windows.Forms.MenuItem menuItemReset;
		private System.Windows.Forms.MenuItem menuItemQuit;
		private System.Windows.Forms.MenuItem menuItemSetTimer;
		private System.Windows.Forms.MenuItem menuItemShowTime;
		private System.Windows.Forms.Timer timer;
		private XmlDocument xmlConfig;
		private string configFilePath;
		/// <summary>
		/// Countdown length in seconds. The 7 only holds until LoadConfigFile replaces it from the
		/// XML file.
		/// </summary>
		private int timerlength = 7;
		private System.Windows.Forms.MenuItem menuItemRepeat;
		private string waveFilePath;
		/// <summary>
		/// Pins the buffer most recently handed to winmm. It is static because the playback methods
		/// are static.
		/// </summary>
		private static GCHandle soundHandle;

		public TimerForm() {
			InitializeComponent();

			configFilePath = Path.Combine(Application.StartupPath, "UOArtifactTimerConfig.xml");
			// Must run after InitializeComponent, because it sets menuItemRepeat.Checked. It must
			// also run before SetTimerEndTime, which uses the loaded TimerLength.
			LoadConfigFile();	

			waveFilePath = Path.Combine(Application.StartupPath, "UOArtifactTimerSound.wav");

			SetTimerEndTime();

			this.timer = new System.Windows.Forms.Timer();
			this.timer.Tick+=new EventHandler(UpdateTaskBar);
			this.timer.Interval = 1000;
			this.timer.Start();
			// One immediate update so the icon and ts are valid before the first tick, one second
			// later.
			this.UpdateTaskBar(null, null);
		}

		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void SetTimerEndTime() {
			// With the default 902 s, this gives an end time 15 min 2 s from now.
			this.timerEndTime = System.DateTime.Now+TimeSpan.FromSeconds(TimerLength);
		}

		private void UpdateTaskBar(object obj, EventArgs ea) {
			
			this.ts = TimeSpan.FromTicks(this.timerEndTime.Ticks-System.DateTime.Now.Ticks);

			if(this.ts.TotalSeconds > 0d) {
				// Fraction elapsed: with a length of 902 s and 451 s left this is 0.5, drawn as a
				// half-orange pie.
				DrawIcon((this.timerlength-this.ts.TotalSeconds)/this.timerlength);
				this.Invalidate();

			} else {
				DrawIcon(1);
				this.Invalidate();
				// Repeat re-arms the end time without stopping the timer, so the next tick starts
				// the new round. Otherwise the timer stops and the icon stays full until
				// ResetTimer restarts it.
				if(this.menuItemRepeat.Checked) {
					SetTimerEndTime();
				} else {
					this.timer.Stop();
				}
				TimerFinished();
			}
		}

		private void TimerFinished() {
			Show();
			this.menuItemShowTime.Checked = true;
			// Sound failures, including a missing resource, are shown in a message box instead of
			// escaping the tick handler.
			try {
				PlayResourceWaveFile("UOArtifactTimer.UOArtifactTimerSound.wav", true, false);
			} catch (Exception ex) {
				MessageBox.Show("Fehler beim Abspielen der akkustischen Meldung." +
					Environment.NewLine + ex.Message);
			}
		}

		private void DrawIcon(double prozentErledigt) {
			if(prozentErledigt < 0 || prozentErledigt > 1) {
				throw new System.ArgumentOutOfRangeException("Der Werte muss >= 0 und <= 1 sein.");
			}
			Bitmap bitmap = new Bitmap(16, 16);
			Graphics g = Graphics.FromImage(bitmap);
			// b is the elapsed arc in degrees: 0.25 gives b = 90 and w = 270. Both pies start at
			// -90, the 12 o'clock position, and sweep clockwise.
			int b = (int)(360*prozentErledigt);
			int w = 360-b;
			g.FillPie(new SolidBrush(Color.Orange), 0, 0, 15, 15, -90, b);
			g.FillPie(new SolidBrush(Color.Beige), 0, 0, 15, 15, -90+b, w);
			g.DrawPie(new Pen(Color.Black), 0, 0, 15, 15, -90, b);
			g.DrawPie(new Pen(Color.Black), 0, 0, 15, 15, -90+b, w);

			IntPtr Hicon = bitmap.GetHicon();
			Icon icon = Icon.FromHandle(Hicon);
			this.notifyIcon.Icon = icon;
			DestroyIcon(Hicon);
		}

		protected override void OnPaint(PaintEventArgs pea) {
			Graphics g = pea.Graphics ;
			Brush b = new SolidBrush(this.ForeColor) ;
			StringBuilder zeit = new StringBuilder();

			// Builds mm:ss with zero padding. TimeSpan.Minutes excludes whole hours, so only the
			// minute component appears.
			if(this.ts.Minutes < 10)
				zeit.Append("0");
			zeit.Append(this.ts.Minutes.ToString());
			zeit.Append(":");
			if(this.ts.Seconds < 10)
				zeit.Append("0");
			zeit.Append(this.ts.Seconds.ToString());
			string strZeit = zeit.ToString();
 
			SizeF size = g.MeasureString(strZeit, this.Font);
			// Uses the tighter dimension so the text fits. For example, text 30×13 px in a 274×136
			// client gives min(9.13, 10.46) = 9.13, so the font grows 9.13 times; the text is then
			// measured again and centred.
			float ratio = Math.Min ((this.ClientSize.Width / size.Width), (this.ClientSize.Height / size.Height)) ;
			Font newFont = new Font(this.Font.FontFamily, ratio * this.Font.SizeInPoints) ;
			size = g.MeasureString(strZeit, newFont) ;
			g.DrawString(strZeit, newFont, b, (this.ClientSize.Width - size.Width)/2, (this.ClientSize.Height-size.Height)/2);

			g.Dispose() ;
		}
		
		protected override void OnResize(EventArgs ea) {
			// Repaints on resize because OnPaint rescales the text to the current client size.
			this.Invalidate() ;
		}

		private void OnFormClose(object sender, System.ComponentModel.CancelEventArgs cea) {
			// Cancelling turns closing into hiding, so the tray icon and countdown keep running.
			// menuItemQuit_Click removes this handler before exiting.
			cea.Cancel = true ;
			this.Hide();
			this.menuItemShowTime.Checked = false;
		}

		/// <summary>
		/// Setting the length does not move the current end time; ResetTimer or the next repeat
		/// does.
		/// </summary>
		public int TimerLength {
			get {
				return this.timerlength ;
			}
			set {
				this.timerlength = value;
			}
		}

		private void ResetTimer() {
			// Also restarts the timer, which UpdateTaskBar stops when a non-repeating countdown
			// ends.
			SetTimerEndTime();
			this.timer.Start();
		}

		private XmlDocument CreateConfigFile() {
			XmlDocument xmlConfigFile = new XmlDocument();
			// Default configuration: a 902-second length, which the set dialog shows as 15:02,
			// with repeat on.
			xmlConfigFile.LoadXml(
				"<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
				"<Root>" +
				"<Timer>" +
				"<TimerLength>902</TimerLength>" +
				"<Repeat>true</Repeat>" +
				"</Timer>" +
				"</Root>");
			return xmlConfigFile;
		}

		private void LoadConfigFile() {
			if(File.Exists(this.configFilePath)) {
				try {
					this.xmlConfig = new XmlDocument();
					// With no resolver, Load does not fetch external DTDs or entities.
					this.xmlConfig.XmlResolver = null;
					this.xmlConfig.Load(this.configFilePath);
				} catch (Exception) {
					MessageBox.Show("Die Konfigurationsdatei konnte nicht korrekt geladen " +
						"werden. Sie wird mit einer Default-Config überschrieben.");
					this.xmlConfig = CreateConfigFile();
					try {
						this.xmlConfig.Save(this.configFilePath);
					} catch (Exception ex) {
						MessageBox.Show("Fehler beim Speichern der Default-Config" +
							Environment.NewLine + ex.Message);
					}
				}
			} else {
				this.xmlConfig = CreateConfigFile();
				try {
					this.xmlConfig.Save(this.configFilePath);
				} catch (Exception ex) {
					MessageBox.Show("Fehler beim Speichern der Default-Config" +
						Environment.NewLine + ex.Message);
				}
			}
			// Runs after every branch. A file that parses but lacks either node, or holds a
			// non-numeric length, throws here and out of the constructor.
			this.TimerLength = Convert.ToInt32(
				this.xmlConfig.SelectSingleNode("/Root/Timer/TimerLength").InnerText);
			// Repeat is on only for the exact, case-sensitive text true.
			this.menuItemRepeat.Checked = 
				this.xmlConfig.SelectSingleNode("/Root/Timer/Repeat").InnerText.Equals("true")
				? true : false;
		}

		private void SaveTimerLengthInConfig() {
			// Edits the node in the loaded document and saves the whole document. If the save
			// fails, the new length stays active in memory but not on disk.
			this.xmlConfig.SelectSingleNode("/Root/Timer/TimerLength").InnerText =
				this.TimerLength.ToString();
			try {
				this.xmlConfig.Save(this.configFilePath);
			} catch (Exception ex) {
				MessageBox.Show("Fehler beim Speichern der neuen Timerlänge in der " +
					"Config-Datei." + Environment.NewLine + ex.Message);
			}
		}

		private void SaveRepeatStatusInConfig(bool status) {
			if(status) {
				this.xmlConfig.SelectSingleNode("/Root/Timer/Repeat").InnerText = "true";
			} else {
				this.xmlConfig.SelectSingleNode("/Root/Timer/Repeat").InnerText = "false";
			}
			try {
				this.xmlConfig.Save(this.configFilePath);
			} catch (Exception ex) {
				MessageBox.Show("Fehler beim Speichern des neuen Wiederholungs-Status " +
					"in der Config-Datei." + Environment.NewLine + ex.Message);
			}
		}

		private void notifyIcon_DoubleClick(object sender, EventArgs e) {
			this.Show();
		}

		private void menuItemAbout_Click(object sender, EventArgs e) {
			System.Windows.Forms.MessageBox.Show(
				"It's written by meltenex for UO fans ;-)",
				"Info",
				System.Windows.Forms.MessageBoxButtons.OK,
				System.Windows.Forms.MessageBoxIcon.Information);
		}

		private void menuItemReset_Click(object sender, EventArgs e) {
			ResetTimer();
		}

		private void menuItemQuit_Click(object sender, EventArgs e) {
			// OnFormClose is removed first, since it would cancel the close and only hide the
			// window.
			this.Closing -= new System.ComponentModel.CancelEventHandler(this.OnFormClose);
			Application.Exit();
		}

		private void menuItemSetTimer_Click(object sender, EventArgs e) {
			// TimeSpan.Minutes excludes hours, so lengths of an hour or more open the dialog with
			// only the leftover minutes.
			TimeSpan ts = TimeSpan.FromSeconds(TimerLength);
			SetTimer setTimerDialog = new SetTimer(ts.Minutes, ts.Seconds);
			DialogResult result = setTimerDialog.ShowDialog();
			if(result == DialogResult.OK) {
				// The spin boxes allow 60 seconds, which TimeSpan carries into minutes: 5 and 60
				// become 360 seconds.
				ts = new TimeSpan(0, decimal.ToInt32(setTimerDialog.numericUpDownMinute.Value),
					decimal.ToInt32(setTimerDialog.numericUpDownSecond.Value));
				this.TimerLength = (int)ts.TotalSeconds;
				// The new length starts counting at once, before it is saved.
				ResetTimer();
				SaveTimerLengthInConfig();
			}
		}

		private void menuItemShowTime_Click(object sender, EventArgs e) {
			this.menuItemShowTime.Checked = !this.menuItemShowTime.Checked;
			if(this.menuItemShowTime.Checked) {
				this.Show();
			} else {
				this.Hide();
			}
		}

		private void menuItemRepeat_Click(object sender, EventArgs e) {
			// Toggles the check, then persists it; UpdateTaskBar reads the check at the next
			// expiry.
			this.menuItemRepeat.Checked = !this.menuItemRepeat.Checked;
			SaveRepeatStatusInConfig(this.menuItemRepeat.Checked);
		}

		// Wave Ausgabe
		public static void PlayWaveFile(string filename, bool async, bool loop) {
			// A null filename passes this check and reaches sndPlaySound as is, which winmm treats
			// as a request to stop the current sound.
			if(filename != null && !File.Exists(filename)) {
				throw new FileNotFoundException("Die Datei '" + filename + "' wurde nicht gefunden.");
			}

			// SND_NODEFAULT keeps winmm from substituting the system default sound when the wave
			// cannot be played.
			int flags = SND_NODEFAULT ;

			if( async ) flags |= SND_ASYNC ;
			if( loop ) flags |= SND_LOOP ;

			// sndPlaySound returns zero on failure. The Win32 error code is then turned into text
			// with FormatMessage and thrown.
			if(sndPlaySound(filename, flags) == 0) {
				StringBuilder sb = new StringBuilder(1024);
				string msg = "Fehler " + Marshal.GetLastWin32Error().ToString() +
					" beim Abspielen der Wave-Datei '" + filename + "'";
				if(FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero,
					Marshal.GetLastWin32Error(), 0, sb, 1024, null) > 0) {
					msg += ": " + sb.ToString();
				}
				throw new Exception(msg) ;
			}
		}

		public static void PlayResourceWaveFile(string resourceFilename, bool async, bool loop) {
			int flags = SND_NODEFAULT ;

			if(async) flags |= SND_ASYNC ;
			if(loop) flags |= SND_LOOP ;

			Assembly assembly = Assembly.GetExecutingAssembly();
			// A missing resource name yields a null stream, so the next line throws; TimerFinished
			// reports that exception.
			Stream str = assembly.GetManifestResourceStream(resourceFilename) ;
			byte[] buffer = new byte[(int)str.Length] ;
			str.Read(buffer, 0, buffer.Length) ;
			
			// winmm liest den Puffer bei SND_ASYNC noch nach dem Aufruf
			GCHandle playingHandle = soundHandle;
			// The new buffer is pinned and stored before playing. The previous buffer is freed
			// only after this call has replaced the earlier sound.
			soundHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			// SND_MEMORY makes winmm treat the array as a complete in-memory wave image instead of
			// a file name.
			bool played = sndPlaySound(buffer, flags | SND_MEMORY);
			if(playingHandle.IsAllocated) playingHandle.Free();
			if(!played) {
				StringBuilder sb = new StringBuilder(1024);
				string msg = "Fehler " + Marshal.GetLastWin32Error().ToString() +
					" beim Abspielen der Wave-Datei '" + resourceFilename + "'";
				if(FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero,
					Marshal.GetLastWin32Error(), 0, sb, 1024, null) > 0) {
					msg += ": " + sb.ToString();
				}
				throw new Exception(msg) ;
			}
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.iconContextMenu = new System.Windows.Forms.ContextMenu();
			this.menuItemReset = new System.Windows.Forms.MenuItem();
			this.menuItemSetTimer = new System.Windows.Forms.MenuItem();
			this.menuItemShowTime = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItemAbout = new System.Windows.Forms.MenuItem();
			this.menuItemQuit = new System.Windows.Forms.MenuItem();
			this.menuItemRepeat = new System.Windows.Forms.MenuItem();
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenu = this.iconContextMenu;
			this.notifyIcon.Text = "UOArtifactTimer powered by meltenex";
			this.notifyIcon.Visible = true;
			this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
			// 
			// iconContextMenu
			// 
			this.iconContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {this.menuItemReset,
																							this.menuItemSetTimer,
																							this.menuItemShowTime,
																							this.menuItemRepeat,
																							this.menuItem2,
																							this.menuItemAbout,
																							this.menuItemQuit});
			// 
			// menuItemReset
			// 
			this.menuItemReset.Index = 0;
			this.menuItemReset.Text = "Reset";
			this.menuItemReset.Click += new System.EventHandler(this.menuItemReset_Click);
			// 
			// menuItemSetTimer
			// 
			this.menuItemSetTimer.Index = 1;
			this.menuItemSetTimer.Text = "Timer einstellen";
			this.menuItemSetTimer.Click += new System.EventHandler(this.menuItemSetTimer_Click);
			// 
			// menuItemShowTime
			// 
			this.menuItemShowTime.Checked = true;
			this.menuItemShowTime.Index = 2;
			this.menuItemShowTime.Text = "Zeit anzeigen";
			this.menuItemShowTime.Click += new System.EventHandler(this.menuItemShowTime_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 4;
			this.menuItem2.Text = "-";
			// 
			// menuItemAbout
			// 
			this.menuItemAbout.Index = 5;
			this.menuItemAbout.Text = "Über...";
			this.menuItemAbout.Click += new System.EventHandler(this.menuItemAbout_Click);
			// 
			// menuItemQuit
			// 
			this.menuItemQuit.Index = 6;
			this.menuItemQuit.Text = "Beenden";
			this.menuItemQuit.Click += new System.EventHandler(this.menuItemQuit_Click);
			// 
			// menuItemRepeat
			// 
			this.menuItemRepeat.Index = 3;
			this.menuItemRepeat.Text = "Wiederholen";
			this.menuItemRepeat.Click += new System.EventHandler(this.menuItemRepeat_Click);
			// 
			// TimerForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(274, 136);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TimerForm";
			this.ShowInTaskbar = false;
			this.Text = "UO Artifact Timer";
			this.TopMost = true;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.OnFormClose);

		}

		/// <summary>
		/// Windows Forms requires a single-threaded apartment on the UI thread. Run shows the form
		/// and returns once Application.Exit is called.
		/// </summary>
		[STAThread]
		static void Main() {
			Application.Run(new TimerForm());
		}
	}
}
