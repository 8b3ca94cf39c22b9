/*
 * Shows a log file in a list box, colouring each line by its level tag and reading only what was
 * appended since the previous call. The reader, its stream and the last read offset persist across
 * calls. ReadLogFile reuses them while the path stays the same, and OpenLogfile replaces them when
 * it changes. A filter on the collection view hides lines by level checkboxes and search text.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
namespace Robosync
{
	/// <summary>
	/// Interaktionslogik für WindowLogviewer.xaml
	/// </summary>
	public partial class WindowLogviewer : Window
	{
		private bool isWindowLoaded = false;


		private StreamReader _logReader;
		private FileStream _logStream;
		private long _lastPos;

		// file content
		private ObservableCollection<LogEntry> allLog { get; set; }

		// modified file content
		private ICollectionView logView { get; }

		public WindowLogviewer()
		{
			allLog = new ObservableCollection<LogEntry>();
			// The view wraps allLog, so filtering changes what logBox shows without touching the
			// stored lines.
			logView = CollectionViewSource.GetDefaultView(allLog);
			InitializeComponent();
			logBox.ItemsSource = logView;
		}

		private void WindowLoad(object sender, RoutedEventArgs e)
		{
			isWindowLoaded = true;
		}

		public void ReadLogFile(string pathToLogfile)
		{
			if (_logReader == null || _logStream.Name != Path.GetFullPath(pathToLogfile))
			{
				_logReader = OpenLogfile(pathToLogfile);
			}
			else
			{
				// Seeking back to the saved offset and discarding the reader's buffer makes the
				// loop read only the lines written since the last call.
				_logStream.Seek(_lastPos, SeekOrigin.Begin);
				_logReader.DiscardBufferedData();
			}
			string line;
			while ((line = _logReader.ReadLine()) != null)
			{
				// The tag must appear after the first character (IndexOf > 0), and the first match
				// in the order INFO, ERROR, WARN wins; every other line, including DEBUG lines, is
				// black.
				if (line.IndexOf("INFO") > 0)
				{
					allLog.Add(new LogEntry { Message = line, Color = Brushes.Blue });
				}
				else if (line.IndexOf("ERROR") > 0)
				{
					allLog.Add(new LogEntry { Message = line, Color = Brushes.Red });
				}
				else if (line.IndexOf("WARN") > 0)
				{
					allLog.Add(new LogEntry { Message = line, Color = Brushes.Orange });
				}
				else
				{
					allLog.Add(new LogEntry { Message = line, Color = Brushes.Black });
				}
			}
			_lastPos = _logStream.Position;
			if (logBox.Items.Count > 0)
				logBox.ScrollIntoView(logBox.Items[logBox.Items.Count - 1]);
		}

		StreamReader OpenLogfile(string pathToLogFile)
		{
			_logReader?.Close();
			_logStream?.Close();
			_logReader?.Dispose();
			_logStream?.Dispose();
			// The file is opened read-only with ReadWrite and Delete sharing, so it can stay open
			// while another writer appends to it, renames it or deletes it.
			_logStream = new FileStream(pathToLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			_lastPos = 0L;
			return new StreamReader(_logStream);
		}

		private void FilterLog(object sender, RoutedEventArgs e)
		{
			if (isWindowLoaded == false) return;
			// An entry is shown when it contains a level tag whose checkbox is ticked and its
			// lowercased text contains the lowercased filter text. Tags are matched
			// case-sensitively, and a line with no tag is hidden.
			logView.Filter = item =>
			{
				e.Handled = true;
				var keyWord = txFilter.Text.ToLower();
				if (item is LogEntry logItem)
				{
					if (logItem.Message.Contains("DEBUG"))
					{
						if (cbDebug.IsChecked.Value && logItem.Message.ToLower().Contains(keyWord))
							return true;
					}

					if (logItem.Message.Contains("INFO"))
					{
						if (cbInfo.IsChecked.Value && logItem.Message.ToLower().Contains(keyWord))
							return true;
					}

					if (logItem.Message.Contains("WARN"))
					{
						if (cbWarn.IsChecked.Value && logItem.Message.ToLower().Contains(keyWord))
							return true;
					}

					if (logItem.Message.Contains("ERROR"))
					{
						if (cbError.IsChecked.Value && logItem.Message.ToLower().Contains(keyWord))
							return true;
					}
				}
				return false;
			};
		}

		private void ChangeLogfile(object sender, RoutedEventArgs e)
		{
			var dialog = new OpenFileDialog();
			dialog.InitialDirectory = Environment.CurrentDirectory;
			if (dialog.ShowDialog() == true)
			{
				// The offset is reset to 0 here, so the following ReadLogFile reads the chosen
				// file from its start into the cleared list.
				_logReader = OpenLogfile(dialog.FileName);
				allLog.Clear();
				ReadLogFile(dialog.FileName);
			}
		}

	}
	public class LogEntry
	{
		public string Message { get; set; }
		public Brush Color { get; set; }
	}
}
