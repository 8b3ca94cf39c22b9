using NLog;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

namespace Robosync
{
	/// <summary>
	/// Static wrapper over NLog that applies its own minimum level before passing messages on. It
	/// also owns the single log viewer window.
	/// </summary>
	public class Logger
	{
		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		/// <summary>
		/// A lower index means more severe. A message passes when the current level is at or above
		/// its index. Example: level 2 (INFO) lets ERROR, WARN and INFO through and drops DEBUG.
		/// </summary>
		public static readonly Dictionary<string, int> loglevelIndex = (new Dictionary<string, int>() { { "ERROR", 0 }, { "WARN", 1 }, { "INFO", 2 }, { "DEBUG", 3 } });

		private static bool isViewerActive = false;
		private static WindowLogviewer wiViewer;
		private static int loglevel = loglevelIndex["INFO"];
        private static StringBuilder sb = new StringBuilder();


		public static void InitLogger()
		{

			// Removing the target alone is not enough, because existing loggers keep the old
			// target until ReconfigExistingLoggers runs.
			if (Defaults.DISABLE_OUTPUT_ON_CONSOLE)
			{
				// Get target and remove
				var target = NLog.LogManager.Configuration.FindTargetByName("logconsole");
				if (target != null)
				{
					target.Dispose();
					NLog.LogManager.Configuration.RemoveTarget("logconsole");
					NLog.LogManager.ReconfigExistingLoggers();
				}
			}

			if (wiViewer == null)
			{
				wiViewer = new WindowLogviewer();
				// Closing is intercepted, so the one viewer instance is hidden and reused rather
				// than destroyed.
				wiViewer.Closing += ViewerClose;
			}
		}

		public static string GetLogFilePath()
		{

			try
			{
				if (NLog.LogManager.Configuration.FindTargetByName("logfile") is FileTarget fileTarget)
				{
					// The file name may hold layout renderers such as a date, so it is rendered
					// for the current time to get the current file.
					var logEventInfo = new LogEventInfo() { TimeStamp = DateTime.Now };
					// The file name may be given as a file URI. The prefix is stripped before
					// resolving it to an absolute path.
					return Path.GetFullPath(fileTarget.FileName.Render(logEventInfo).Replace("file:///", "").Trim());
				}

				// Fallback: iterate all targets
				foreach (var target in NLog.LogManager.Configuration.AllTargets)
				{
					if (target is FileTarget ft)
					{
						var logEventInfo = new LogEventInfo() { TimeStamp = DateTime.Now };
						return Path.GetFullPath(ft.FileName.Render(logEventInfo).Replace("file:///", "").Trim());
					}
				}
			}
			catch (Exception ex)
			{
                Logger.Error("Failed get logfile. " + ex.Message);
			}

			return null;
		}

        /// <summary>
        /// Changes the minumum log level that is handled by the logger for console and logfile.
        /// </summary>
        /// <param name="level">DEBUG|INFO|WARN|ERROR</param>
        public static void SetLoglevel(string level)
		{
			// Throws KeyNotFoundException for any name other than the four keys, and matching is
			// case-sensitive.
			loglevel = loglevelIndex[level];
		}

        /// <summary>
        /// Sets the log level (0..3).
        /// </summary>
        public static void SetLoglevel(int level)
        {
            // Out-of-range values are clamped. Example: 7 becomes 3 (DEBUG) and -1 becomes 0
            // (ERROR).
            if (level < 0)
				level = 0;
			else if (level > 3)
				level = 3;
            loglevel = level;
        }

        /// <summary>
        /// Sets the default log level.
        /// </summary>
        public static void SetDefaultLogLevel()
        {
            loglevel = loglevelIndex["INFO"];
        }

		// Closing if logviewer not overwriten
		static void ViewerClose(object sender, System.ComponentModel.CancelEventArgs e)
		{
			wiViewer.Hide();
			isViewerActive = false;
			e.Cancel = true;
		}

		public static void ViewerShow()
		{
			if (!isViewerActive)
			{
				wiViewer.Show();
				isViewerActive = true;
			}
			// The file is read on every show, so an open viewer picks up lines written since the
			// last read.
			wiViewer.ReadLogFile(GetLogFilePath());
		}


        /// <summary>
        /// Logging with log leven DEBUG.
        /// </summary>
        public static void Debug(string msg)
        {
            if (loglevel < loglevelIndex["DEBUG"]) { return; }
            logger.Debug(msg);
        }

        /// <summary>
        /// Logging with log leven INFO.
        /// </summary>
        public static void Info(string msg)
        {
            if (loglevel < loglevelIndex["INFO"]) { return; }
            logger.Info(msg);
        }

        /// <summary>
        /// Logging with log leven WARN.
        /// </summary>
        public static void Warn(string msg)
        {
            if (loglevel < loglevelIndex["WARN"]) { return; }
            logger.Warn(msg);
        }

        /// <summary>
        /// Logging with log leven ERROR.
        /// </summary>
        public static void Error(string msg)
        {
            // ERROR is never filtered by the level.
            logger.Error(msg);
        }

    }
}
