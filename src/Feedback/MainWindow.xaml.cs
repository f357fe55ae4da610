/*
 * Collects a feedback description together with diagnostic and data files into a timestamped zip
 * on the user's desktop. The click handler reads the typed text, then a BackgroundWorker builds
 * the archive: first a text entry with machine details and the description, then files taken from
 * subfolders of one folder under the common documents folder, either by name and extension or as
 * the newest few. Progress flows back through ReportProgress, where -1 carries status text only
 * and positive values move the bar. On completion the form switches to a result view, and both
 * buttons shut the application down.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using Path = System.IO.Path;

namespace Feedback
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Selecting the preset text before focusing lets the user's first keystroke replace
            // it.
            InitializeComponent();
            FeedbackDescription.SelectAll();
            FeedbackDescription.Focus();
        }

        /// <summary>
        /// Adds each file in pathName whose extension equals extension, dot included and ignoring
        /// case, under an entry name of prefix plus the file name. A non-empty fileNameSubString
        /// must equal the whole base name, ignoring case, not just occur in it; an empty one lets
        /// every name through. A missing directory adds nothing.
        /// </summary>
        private void addFilesFromDirectory(BackgroundWorker bw, ZipArchive archive, string pathName, string fileNameSubString, string extension, string prefix)
        {
            try
            {
                foreach (var filename in Directory.EnumerateFiles(pathName))
                {
                    var basename = Path.GetFileNameWithoutExtension(filename);
                    bool pass = true;
                    // For example, with "mainlog", mainlog.txt and MAINLOG.txt pass, while
                    // mainlog_old.txt does not.
                    if (fileNameSubString.Length > 0 &&
                        String.Compare(basename, fileNameSubString, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        pass = false;
                    }
                    if (pass)
                    {
                        var ext = Path.GetExtension(filename);
                        if (String.Compare(ext, extension, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            bw.ReportProgress(-1, "Getting " + basename + " ...");
                            archive.CreateEntryFromFile(filename, prefix + Path.GetFileName(filename));
                        }
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        /// <summary>
        /// Adds up to numOfMostRecentFiles files from pathName, newest creation time first, each
        /// under prefix plus its file name. Subfolders are not visited, and a missing directory
        /// adds nothing.
        /// </summary>
        private void addRecentFilesFromDirectory(BackgroundWorker bw, ZipArchive archive, string pathName, int numOfMostRecentFiles, string prefix)
        {
            try
            {
                var directory = new DirectoryInfo(pathName);
                var files = (from f in directory.GetFiles()
                           orderby f.CreationTime descending
                           select f).ToArray();

                foreach (var item in files)
                {
                    var filename = item.FullName;
                    bw.ReportProgress(-1, "Getting " + item.Name + " ...");
                    archive.CreateEntryFromFile(filename, prefix + Path.GetFileName(filename));
                    // The count is decremented only after a file has been added, so a count of 2
                    // stops after two files, and a count of zero or less still lets one file
                    // through.
                    if (--numOfMostRecentFiles <= 0)
                        break;
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        private void FeedbackDone_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void FeedbackCancel_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Sends each line both to the status text, through the -1 progress value, and into the
        /// archive entry.
        /// </summary>
        private void WriteLine(BackgroundWorker bw, StreamWriter writer, string text)
        {
            bw.ReportProgress(-1, text);
            writer.WriteLine(text);
        }

        private void GatherInformation_Click(object sender, RoutedEventArgs e)
        {
            // Hides the description box and the button so that a second click cannot start another
            // worker.
            GatherInformation.IsEnabled = false;
            GatherProgressBar.Visibility = Visibility.Visible;
            GatherInformation.Visibility = Visibility.Collapsed;
            FeedbackDescription.Visibility = Visibility.Hidden;
            
            var bkw = new BackgroundWorker();
            var zipFileName = "";
            var zipPathAndFile = "";

            // Read here on the UI thread, since the worker thread cannot touch WPF controls; the
            // lambda captures the copy.
            var feedbackDescription = FeedbackDescription.Text;
            // Without this, ReportProgress throws InvalidOperationException.
            bkw.WorkerReportsProgress = true;
            bkw.DoWork += (object o, DoWorkEventArgs args) =>
                {
                    BackgroundWorker bw = o as BackgroundWorker;
                    var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);   // This is public!
                    path = Path.Combine(path, @"GarroZo");
                    // Because the name is stamped to the second and Create mode does not
                    // overwrite, a second run within the same second fails, and that error reaches
                    // RunWorkerCompleted.
                    zipFileName = "Feedback_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
                    var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);     // This is private!
                    zipPathAndFile = Path.Combine(desktopPath, zipFileName);

                    using (var archive = ZipFile.Open(zipPathAndFile, ZipArchiveMode.Create))
                    {
                        double progress = 0;
                        // Twelve reports of 8 bring the bar to 96; the completion handler then
                        // sets it to 100.
                        double chunk = 8;

                        // Create descriptive file

                        var fileentry = archive.CreateEntry("_Feedback.txt");
                        // Disposing the writer closes the entry stream. Create mode allows only
                        // one open entry at a time, so the later CreateEntryFromFile calls depend
                        // on this being closed first.
                        using (var writer = new StreamWriter(fileentry.Open()))
                        {
                            WriteLine(bw, writer, "GarroZo Feedback");
                            WriteLine(bw, writer, "");
                            WriteLine(bw, writer, "Machine name: " + Environment.MachineName);
                            WriteLine(bw, writer, "OS version: " + Environment.OSVersion);
                            WriteLine(bw, writer, "CLR version: " + Environment.Version);
                            WriteLine(bw, writer, "Processor count: " + Environment.ProcessorCount);
                            WriteLine(bw, writer, "User name: " + Environment.UserName);
                            WriteLine(bw, writer, "");
                            WriteLine(bw, writer, "Description: " + feedbackDescription);
                        }
                        bw.ReportProgress((int)(progress += chunk));

                        addFilesFromDirectory(bw, archive, Path.Combine(path, "Backups"), "mlxoptions", ".txt", "Backups__");
                        bw.ReportProgress((int)(progress += chunk));

                        addFilesFromDirectory(bw, archive, Path.Combine(path, "Diagnostics"), "mainlog", ".txt", "Diagnostics__");
                        bw.ReportProgress((int)(progress += chunk));
                        addRecentFilesFromDirectory(bw, archive, Path.Combine(path, "Diagnostics"), 2, "Diagnostics__");
                        bw.ReportProgress((int)(progress += chunk));

                        addRecentFilesFromDirectory(bw, archive, Path.Combine(path, "Exports"), 10, "Exports__");
                        bw.ReportProgress((int)(progress += chunk));

                        addRecentFilesFromDirectory(bw, archive, Path.Combine(path, "Images"), 5, "Images__");
                        bw.ReportProgress((int)(progress += chunk));
                        addRecentFilesFromDirectory(bw, archive, Path.Combine(path, "Parts"), 5, "Parts__");
                        bw.ReportProgress((int)(progress += chunk));
                        addRecentFilesFromDirectory(bw, archive, Path.Combine(path, "Runs"), 5, "Runs__");
                        bw.ReportProgress((int)(progress += chunk));
                        // Four passes with an empty name filter add every file in Settings with
                        // any of these four extensions, and no file matches more than one pass.
                        addFilesFromDirectory(bw, archive, Path.Combine(path, "Settings"), "", ".bin", "Settings__");
                        addFilesFromDirectory(bw, archive, Path.Combine(path, "Settings"), "", ".ini", "Settings__");
                        addFilesFromDirectory(bw, archive, Path.Combine(path, "Settings"), "", ".txt", "Settings__");
                        addFilesFromDirectory(bw, archive, Path.Combine(path, "Settings"), "", ".xml", "Settings__");
                        bw.ReportProgress((int)(progress += chunk));

                        addRecentFilesFromDirectory(bw, archive, Path.Combine(path, "Templates"), 5, "Templates__");
                        bw.ReportProgress((int)(progress += chunk));
                        addRecentFilesFromDirectory(bw, archive, Path.Combine(path, "Tests"), 5, "Tests__");
                        bw.ReportProgress((int)(progress += chunk));
                        addRecentFilesFromDirectory(bw, archive, Path.Combine(path, "Text"), 5, "Text__");
                        bw.ReportProgress((int)(progress += chunk));
                    }
                };

            // This event handler updates the progress bar.
            bkw.ProgressChanged += new ProgressChangedEventHandler((object o, ProgressChangedEventArgs args) =>
            {
                // Text-only reports come from WriteLine and the directory helpers; the chunk
                // reports carry no state and leave the text as it is.
                var userState = args.UserState as string;
                if (userState != null) 
                {
                    FeedbackStatus.Text = userState;
                }

                var progressPercentage = args.ProgressPercentage;
                // The -1 used for text-only reports, and any zero, are skipped so the bar never
                // moves backward.
                if (progressPercentage > 0)
                {
                    GatherProgressBar.Value = progressPercentage;
                }
            });

            // Runs on the UI thread once the worker has finished, and swaps the form over to the
            // completion view. If the worker threw, the error is shown instead of the zip name.
            bkw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object o, RunWorkerCompletedEventArgs args) =>
            {
                GatherProgressBar.Value = 100;
                GatherProgressBar.Visibility = Visibility.Hidden;
                FeedbackCancel.Visibility = Visibility.Hidden;
                Introduction.Visibility = Visibility.Hidden;
                // zipFileName was set inside DoWork and is read here, after the worker has
                // finished. If ZipFile.Open failed, it still holds the name, but the error text is
                // shown instead.
                FeedbackStatus.Text = args.Error == null ? zipFileName : "The feedback file could not be made: " + args.Error.Message;
                Completion.Visibility = args.Error == null ? Visibility.Visible : Visibility.Hidden;
                FeedbackDone.Visibility = Visibility.Visible;
            });

            // Called from the UI thread, so ProgressChanged and RunWorkerCompleted are raised back
            // on it.
            bkw.RunWorkerAsync();
        }
    }
}
