/*
 * A small agent checks a server file out for local editing and checks it back in when the user is
 * done. Main takes a URL from the command line and hands it to Container.Start. Start runs the
 * steps in a fixed order: lock, download into a local temp folder, watch, open in the desktop's
 * default application, and upload if the file changed. It then unlocks and deletes the local copy.
 * Each step returns false instead of throwing, and Start reports a failed step with a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace Agent
{
    class Program
    {
        public static NotifyIcon Icon { get; set; }

        static void Main(string[] args)
        {
            // The temp folder sits beside the executable and ends with a separator, because
            // Filepath joins Directory and Filename with no separator of its own.
            var temp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp") + Path.DirectorySeparatorChar;
            if (!Directory.Exists(temp))
                Directory.CreateDirectory(temp);

            // With no argument there is nothing to fetch, but the temp folder has still been
            // created.
            if (args.Length == 0) return;
            var url = args[0].TrimStart("gallatia:".ToCharArray());

            // The tick count is only a starting filename, since Lock replaces Filename with the
            // name the server returns.
            var container = new Container(url, temp, DateTime.Now.Ticks.ToString());
            container.Start();
        }

        /// <summary>
        /// Container holds the state of one checkout. Url, Filename, IsLocked and Modified are
        /// written by earlier steps and read by later ones, so its methods are meant to run only
        /// through Start.
        /// </summary>
        public class Container
        {
            public string Url { get; set; }
            public bool IsLocked { get; set; }
            public string Filename { get; set; }
            public string Directory { get; set; }
            public DateTime Modified { get; set; }

            public string Filepath
            {
                get
                {
                    return Directory + Filename;
                }
            }

            public Container(string url, string directory, string filename)
            {
                Url = url;
                Filename = filename;
                Directory = directory;
            }

            public void Start()
            {
                // Each step runs only if the one before it returned true, and each else reports
                // the failure of the step it pairs with.
                if (Lock(Url))
                    if (Download(Url, Filepath))
                        if (Watch(Directory, Filename))
                            if (Open(Filepath))
                                if (Upload(Url, Filepath))
                                { }
                                else
                                {
                                    MessageBox.Show("Please contact your system administrator", "File collection failed", MessageBoxButtons.OK);
                                    // The early return after a failed upload skips both Unlock and
                                    // Clean, so the server lock and the local copy stay in place.
                                    return;
                                }
                            else
                                MessageBox.Show("File did not open correctly", "File open failed", MessageBoxButtons.OK);
                        else
                            MessageBox.Show("File content could not be retrieved from the server", "File download failed", MessageBoxButtons.OK);
                    else
                        MessageBox.Show("File content could not be retrieved from the server", "File download failed", MessageBoxButtons.OK);
                else
                    MessageBox.Show("File may be in use by another user", "File checkout failed", MessageBoxButtons.OK);

                // After any other outcome, success or failure, the agent unlocks and then deletes
                // the local copy.
                if (!Unlock(Url))
                    MessageBox.Show("Please contact your system administrator", "File checkin failed", MessageBoxButtons.OK);

                if (!Clean(Filepath))
                    MessageBox.Show("Please contact your system administrator", "File collection failed", MessageBoxButtons.OK);
            }

            bool Lock(string url)
            {
                Console.WriteLine("Locking... ");
                try
                {
                    using (var client = new WebClient())
                    {
                        // The body of the lock response is read as a path, and only its last
                        // segment is kept as the local filename.
                        Filename = Path.GetFileName(client.DownloadString(url + "/lock"));
                        // Lock reports success whenever the request does not throw, and IsLocked
                        // records whether a name came back.
                        IsLocked = Filename != null;
                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            bool Unlock(string url)
            {
                Console.WriteLine("Unlocking... ");
                try
                {
                    // When no lock was taken there is nothing to release, so this counts as
                    // success. Otherwise success needs the exact body "OK".
                    if (IsLocked)
                        using (var client = new WebClient())
                            return client.DownloadString(url + "/unlock") == "OK";
                    else
                        return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            bool Open(string filepath)
            {
                Console.WriteLine("Openning... ");
                try
                {
                    var process = new Process();
                    process.EnableRaisingEvents = true;
                    process.Exited += process_Exited;

                    // On Unix the path is passed in quotes to xdg-open. Elsewhere the path itself
                    // is started, so the system picks the application.
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                        process.StartInfo = new ProcessStartInfo("xdg-open", "\"" + filepath + "\"");
                    else
                        process.StartInfo = new ProcessStartInfo(filepath);
                    // The call blocks until the started process exits, which can happen before the
                    // user has finished with the file.
                    if (process.Start())
                        process.WaitForExit();
                    // If the write time has not moved past the download time, the dialog holds the
                    // flow until the user confirms, so Upload does not compare too early.
                    if (Modified >= File.GetLastWriteTimeUtc(filepath))
                        MessageBox.Show("Click OK when you have finished with the file", "File opened", MessageBoxButtons.OK);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            void process_Exited(object sender, EventArgs e)
            {
                Console.WriteLine("Process exited");
            }

            bool Clean(string filepath)
            {
                Console.WriteLine("Cleanning... ");
                try
                {
                    File.Delete(filepath);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            bool Upload(string url, string filepath)
            {
                // Unchanged files are not sent and still count as success. For example, a download
                // stamped 10:00 UTC that still reads 10:00 returns true at once.
                if (Modified >= File.GetLastWriteTimeUtc(Filepath))
                    return true;

                Console.WriteLine("Uploading... ");
                try
                {
                    using (var client = new WebClient())
                    {
                        // The file goes back to the same base URL it was downloaded from, and the
                        // server reply is only logged.
                        var response = client.UploadFile(url, filepath);
                        Console.WriteLine(Encoding.Default.GetString(response));
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            bool Download(string url, string filepath)
            {
                Console.WriteLine("Downloading... ");
                try
                {
                    using (var client = new WebClient())
                    {
                        client.DownloadFile(url, filepath);
                        // Modified is the baseline, in UTC, that Open, Upload and file_Changed
                        // compare against.
                        Modified = File.GetLastWriteTimeUtc(Filepath);
                        // Without a lock, the copy is marked read-only so the user views it rather
                        // than edits it.
                        if (!IsLocked)
                            File.SetAttributes(filepath, FileAttributes.ReadOnly);
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            bool Watch(string directory, string filename)
            {
                Console.WriteLine("Watching... ");
                try
                {
                    // The watcher is filtered to this one file. It lives only in this local
                    // variable and only logs, except on delete.
                    var watcher = new FileSystemWatcher(directory, filename);
                    watcher.Error += file_Error;
                    watcher.Changed += file_Changed;
                    watcher.Deleted += file_Deleted;
                    watcher.Created += file_Created;
                    watcher.Renamed += file_Renamed;

                    watcher.EnableRaisingEvents = true;
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error watching file - " + e.Message);
                    return false;
                }
            }

            void file_Error(object sender, ErrorEventArgs e)
            {
                Console.WriteLine("File error - " + e.GetException().Message);
            }

            void file_Renamed(object sender, RenamedEventArgs e)
            {
                Console.WriteLine("File renamed to - " + e.Name);
            }

            void file_Created(object sender, FileSystemEventArgs e)
            {
                Console.WriteLine("File created - " + e.Name);
            }

            void file_Deleted(object sender, FileSystemEventArgs e)
            {
                Console.WriteLine("File deleted - " + e.Name);
                // Deleting the local file releases the server lock at once, without waiting for
                // Start to reach Unlock.
                Unlock(Url);
            }

            void file_Changed(object sender, FileSystemEventArgs e)
            {
                var date = File.GetLastWriteTimeUtc(Filepath);
                // Only writes later than the download baseline are logged.
                if(Modified < date)
                {
                    Console.WriteLine(string.Format("{0}: {1} Modified ({2}) ", date, e.Name, e.ChangeType));
                }
            }
        }
    }
}
