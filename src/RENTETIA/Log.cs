/*
 * Writes an HTML-formatted log file and can also copy each message into a TextBox. All state is
 * static and shared. The first call to an Output method runs InititializeLogSettings. That method
 * reads the registry to decide whether logging is on and which file to use, then calls
 * CreateLogFile, which opens the file for appending and writes a header block. In queue mode,
 * formatted lines are held in mQueue until FlushQueue writes them. Most failures are caught and
 * ignored rather than passed to the caller.
 */
using System;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Reflection;
using System.Collections;
using Microsoft.Win32;
using System.Windows.Forms;

namespace RENTETIA
{
	// build managed logging tool

	public class Log
	{
		/// <summary>
		/// While null, InititializeLogSettings reads the registry; if a caller sets it first, the
		/// registry is skipped and LogEnabled keeps the value the caller gave it.
		/// </summary>
		public static string Filename = null;
		public static bool LogEnabled = false;
		public static string HTMLHeader = "";
		public static string Index = "";
		public static bool Delete = true;
		private static StreamWriter SWLogFile;
		/// <summary>
		/// Printed as six digits in each line prefix and raised after every line written by output.
		/// </summary>
		private static int LogLineCount = 1;
		/// <summary>
		/// Set at the very start of initialization, so a failed initialization is not retried on
		/// later calls.
		/// </summary>
		private static bool LogInitialized = false;

		public static TextBox LogTextBox;

		/// <summary>
		/// Used only as the starting capacity in EnableQueue; the queue still grows past it.
		/// </summary>
		public static int QueueSize = 1000;
		private static bool queueEnabled=false;
		private static Queue mQueue = new Queue();

		public static void AddHTMLHeader(string pvContent)
		{
			HTMLHeader = HTMLHeader + pvContent + Environment.NewLine;
		}

		public static void InititializeLogSettings()
		{
			LogInitialized = true;
			try
			{
				// Under devenv.exe logging is turned off and CreateLogFile is not reached.
				if (Environment.CommandLine.IndexOf("devenv.exe") > 0)
				{
					LogEnabled = false;
					return;
				}
				if (HTMLHeader == null || HTMLHeader.Length==0)
				{
					HTMLHeader = "";
					AddHTMLHeader("<style>");

					AddHTMLHeader(".baselog  { font-family: Courier; font-size: 8pt }");
					AddHTMLHeader(".error  { color: #FF0000; font-family: Courier; font-size: 8pt; font-weight: bold }");
					AddHTMLHeader("</style>");
				}
				string FilenameFromRegistry = null;
				if (Filename == null)
				{
					// If the key or the LogEnabled value is missing, the call on a null result
					// throws, and the outer catch turns logging off.
					using (RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrefen\\InstallerLogging"))  //  1 - Open Key
					{
						string StrValue = rk.GetValue("LogEnabled").ToString();
						if (StrValue.ToLower().Equals("yes"))
						{
							LogEnabled = true;
							try
							{
								// If LogFileName is absent, the fallback is the assembly name
								// under C:\, e.g. assembly Setup gives C:\Setup.log.
								FilenameFromRegistry = rk.GetValue("LogFileName").ToString();
							}
							catch
							{
								FilenameFromRegistry = "C:\\"+Assembly.GetExecutingAssembly().GetName().Name+".log";
							}
							Filename = FilenameFromRegistry;
						}
						else
						{
							LogEnabled = false;
						}
					}
				}
			}
			catch
			{
				LogEnabled=false;
			}
			// Runs even when logging is disabled; CreateLogFile then returns at once.
			CreateLogFile();
		}

		/// <summary>
		/// deletes and creates the logfile
		/// </summary>
		public static void CreateLogFile()
		{
			
			try
			{
				if(!LogEnabled)return;
				DateTime dt;
				try
				{
					// A file last written more than 24 hours ago (e.g. 30 hours) is deleted so a
					// fresh log starts; a newer file is appended to.
					if (File.Exists(Filename))
					{
						dt = File.GetLastWriteTime(Filename);
						if ((DateTime.Now - dt).TotalHours>24)
						{
							File.Delete(Filename);
						}
					}
				}
				catch
				{}

				// ReadWrite sharing lets other processes read the file while it is open, and
				// AutoFlush writes each line out at once.
				FileStream fs = new FileStream(Filename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				SWLogFile = new StreamWriter(fs);
				SWLogFile.AutoFlush = true;
				SWLogFile.WriteLine(HTMLHeader);
				SWLogFile.WriteLine("<H4>");
				SWLogFile.WriteLine("START OF LOG<BR>");
				SWLogFile.WriteLine(DateTime.Now.ToLongDateString()+" "+DateTime.Now.ToLongTimeString() +"<BR>");
				SWLogFile.WriteLine("Assembly.FullName = "+Assembly.GetExecutingAssembly().FullName+"<BR>");
				SWLogFile.WriteLine("Assembly.FullName = "+Assembly.GetExecutingAssembly().Location+"<BR>");
				SWLogFile.WriteLine("OSVersion: "+ Environment.OSVersion.Version.ToString()+"<BR>");
				SWLogFile.WriteLine("CommandLine: "+Environment.CommandLine+"<BR>");
				SWLogFile.WriteLine("CurrentDirectory: "+Environment.CurrentDirectory+"<BR>");
				SWLogFile.WriteLine(".net Version: "+Environment.Version.ToString()+"<BR>");
				SWLogFile.WriteLine("Stack Trace<BR>");
				SWLogFile.WriteLine(Environment.StackTrace.Replace(Environment.NewLine,"<BR>"));
				SWLogFile.WriteLine("End Of Stack Trace+<BR>");
				SWLogFile.WriteLine("<BR>");
				// The baselog span opened here stays open, so the lines that follow take its
				// style.
				SWLogFile.WriteLine("<BR><BR><BR></H4><span class=\"baselog\">");
			}
			catch(Exception)
			{
			}
			
		}

		/// <summary>
		/// Closes the stream only.
		/// </summary>
		public static void Close()
		{
			// Unlike CloseStream, this leaves SWLogFile set.
			if(!LogEnabled || SWLogFile == null)return;
			SWLogFile.WriteLine("<H3>End Log</H3>");
			SWLogFile.Close();
		}

		/// <summary>
		/// Force close 
		/// </summary>
		public static void CloseStream()
		{
			// Each close has its own try so the second still runs if the first throws; nulling
			// SWLogFile makes the next output reopen the file through CreateLogFile.
			try
			{
				SWLogFile.BaseStream.Close();
			}
			catch
			{ }
			try
			{
				SWLogFile.Close();
			}
			catch
			{}
			SWLogFile = null;
		}

		/// <summary>
		/// Turns on buffer Queue Mode
		/// </summary>
		public static void EnableQueue()
		{
			queueEnabled=true;
			// Replaces the queue, dropping any lines queued before.
			mQueue = new Queue(RENTETIA.Log.QueueSize);
		}

		/// <summary>
		/// Turns off buffer queue mode
		/// </summary>
		public static void DisableQueue()
		{
			queueEnabled=false;
		}

		/// <summary>
		/// Writes all queued logs to text file/textbox.
		/// </summary>
		public static void FlushQueue()
		{
			bool pvOldQueue = queueEnabled;
			queueEnabled = false;
			
			// Copies the queue to an array and clears it afterwards. Each line goes through
			// outputCache, so the TextBox also gets the HTML form beside the plain text it got
			// when the line was queued.
			string[] arr = new String[mQueue.Count];
			mQueue.CopyTo(arr,0);
			for (int i = 0;i<arr.Length; i++)
			{
				outputCache(arr[i]);
			}
			if(LogEnabled && SWLogFile != null)SWLogFile.Flush();
			mQueue.Clear();
			queueEnabled = pvOldQueue;
		}
		
		/// <summary>
		/// Clears the Queue
		/// </summary>
		public static void ResetQueue()
		{
			mQueue.Clear();
		}


		/// <summary>
		/// outputs text to logs.  Appends usually. Depends on the queue setting
		/// </summary>
		/// <param name="pvText"></param>
		private static void outputCache(string pvText)
		{
			
			try
			{
				// Initializes lazily in the same way output does.
				if (!LogInitialized)
					InititializeLogSettings();
				if (!LogEnabled)return;
				if (SWLogFile == null)CreateLogFile();
				try
				{
					if(LogEnabled) SWLogFile.WriteLine(pvText);
					try
					{
						if(LogTextBox != null)
						{
							LogTextBox.Text = LogTextBox.Text + pvText + Environment.NewLine;
						}
					}
					catch
					{}
				}
				catch(Exception)
				{
					return;
				}
			}
			catch(Exception)
			{
				return;
			}
			
		}
		public static void Output(string pvString)
		{
			output(pvString,"",false);
		}
		public static void OutputError(string pvString)
		{
			output(pvString,"exception",false);
		}
		public static void OutputWarning(string pvString)
		{
			output(pvString,"warning",false);
		}
		public static void OutputHeader(string pvString, string pvParaStyle)
		{
			// Writes a named anchor to the log and adds a link to it in Index; Index is only built
			// up here.
			output(pvString,pvParaStyle,true);
			string anchor = "<a href=\"#"+pvString+"\">"+pvString+"</a>";
			string paragraph= "<p class=\""+pvParaStyle+"\">"+anchor+"</p>"+Environment.NewLine;
			RENTETIA.Log.Index+=paragraph;
		}
		private static void output(string pvString, string pvTag, bool pvParagraph)
		{
			try
			{
				if (!LogInitialized)
					InititializeLogSettings();
				if (!LogEnabled)return;
				if (SWLogFile == null)CreateLogFile();
				
				// Skipping one frame leaves out output itself, so FrameCount gives the caller's
				// stack depth. Skipping two also leaves out the public wrapper, so frame 0 is the
				// method that called Output. For example, for Installer.Run calling Output, frame
				// 0 is Installer.Run.
				StackTrace stackTrace = new StackTrace(1, false);
				int currentStackFrame = stackTrace.FrameCount;  //FrameCount
				stackTrace = new StackTrace(2, false);
				StackFrame stackFrame = stackTrace.GetFrame(0);
				string functioncall ="";

				try
				{
					functioncall = stackFrame.GetMethod().DeclaringType.Name + "." + stackFrame.GetMethod().Name;
				}
				catch
				{
					// Falls back to the bare method name if DeclaringType is null, and to fixed
					// text if even that fails.
					try
					{
						functioncall = stackFrame.GetMethod().Name;
					}
					catch
					{
						functioncall = "FID - Error";
					}
				}
				try
				{
					string strTime = "["+RENTETIA.Log.LogLineCount.ToString("000000")+"]["+DateTime.Now.Hour.ToString("00")+":"+DateTime.Now.Minute.ToString("00")+":"+DateTime.Now.Second.ToString("00")+":"+DateTime.Now.Millisecond.ToString("0000")+"] ";

					string strFunction = "["+currentStackFrame+"]["+functioncall+"]";
					string strOut="";
					if(LogEnabled)
					{
						if(pvParagraph)
						{
							string anchor= "<a name=\""+pvString+"\">"+pvString+"</a>";
							string paragraph= "<p class=\""+pvTag+"\">"+anchor+"</p>";
							strOut = paragraph;
						}
						else
						{
							string htmlString = "<span style=\"width:55%\">"+strTime+strFunction+"</span>"+pvString.Trim();
							strOut = "";
							// A non-empty tag, such as "exception" or "warning" from the wrappers,
							// becomes the span's class.
							if (pvTag.Length>0)
							{
								strOut = "<span class=\""+pvTag+"\">"+htmlString+"</span><br>";
							}
							else
							{
								strOut = htmlString + "<br>";
							}
						}
						// In queue mode the line waits in mQueue for FlushQueue, and the flush
						// below is skipped.
						if (!queueEnabled)
						{
							SWLogFile.WriteLine(strOut);
						}
						else
						{
							mQueue.Enqueue(strOut);
						}
					}
					if(!queueEnabled) if(LogEnabled) SWLogFile.Flush();
					try
					{
						if(LogTextBox != null)
						{
							// The TextBox gets the raw text, not the HTML, whether or not queue
							// mode is on.
							LogTextBox.Text = LogTextBox.Text + pvString + Environment.NewLine;
						}
					}
					catch
					{}
					LogLineCount++;
				}
				catch(Exception)
				{
					return;
				}
			}
			catch(Exception)
			{
				return;
			}
		}
	}
}
