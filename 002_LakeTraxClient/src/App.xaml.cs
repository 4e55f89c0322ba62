/*
 * Lets only one copy of the app run. When it is the only process with its name, it sends trace
 * output to the app log file and deletes leftover .zip files from the LakeTrax data folder. It
 * then shows the trip admin window bound to a new view model.
 */
using LakeTraxClient.ViewModels;
using LakeTraxClient.Views;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;

namespace LakeTraxClient
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
			System.Diagnostics.Process thisProc = System.Diagnostics.Process.GetCurrentProcess();

			// The list includes this process too, so a count above 1 means another copy with the
			// same name is already running.
			if (System.Diagnostics.Process.GetProcessesByName(thisProc.ProcessName).Length > 1)
			{
				// Shutting down here means no log listener is added, no files are cleaned and no
				// window is shown.
				App.Current.Shutdown();
			}
			else
			{
				// What Globals logs goes to the app log file
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Globals.AppDataLoggingFolderLocation));
				System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(Globals.AppDataLoggingFolderLocation));

				var directoryPath = Globals.AppDataFolderLocation;

				// Remove zip files from upload directory
				if(System.IO.Directory.Exists(directoryPath) == true)
				{
					String[] fileArray = System.IO.Directory.GetFiles(directoryPath);
					int fileArrayCount = fileArray.Count();
					for (int i = 0; i < fileArrayCount; i++)
					{
						// Only files whose name ends in ".zip".
						if(fileArray[i].EndsWith(".zip") == true)
						{
							// A file that cannot be deleted, for example because it is locked, is
							// skipped and the loop goes on to the next file.
							try
							{
								System.IO.File.Delete(fileArray[i]);
							}
							catch
							{
							}
						}
					}
				}

                // Show admin window
                TripAdminView tripAdminView = new TripAdminView();
                TripAdminViewModel tripAdminViewModel = new TripAdminViewModel();
                // The view model is set as the data context before the window is shown, so
                // bindings resolve against it on first display.
                tripAdminView.DataContext = tripAdminViewModel;
                tripAdminView.Show();
            }
        }
    }
}
