/*
 * Implements that contract by holding one client proxy to a local instrument service and switching
 * it between scan mode and setup mode. Before a scan or shake, a template method folder under
 * common application data is copied fresh into the user's Documents\Method folder. One of two
 * .svmpd variants is then renamed into place, and placeholder words in the method files are
 * replaced by the caller's values. For a scan, that folder is zipped and the archive is streamed
 * to the scan mode. Device calls pass a completion callback that ignores the status it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CYVELIA.AR.Remote.Base;
using CYVELIA.AR.Remote.Client;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace LibReaderControl
{
    [ComVisible(true), GuidAttribute("F4809E37-B49B-4F85-8C32-A7F4B5D2873F")]
    public class ReaderController : IReaderControl
    {

        /// <summary>
        /// Set only after a connect succeeds, and cleared by a second connect, by loss of
        /// connection, or when shutdown completes.
        /// </summary>
        public bool m_connected = false;

        /// <summary>
        /// Proxy to the instrument service. It is null before the first connect and after shutdown
        /// completes or the connection is lost, and most public methods dereference it.
        /// </summary>
        public IClientProxy m_reader;

        /// <summary>
        /// Scan mode currently started on the proxy. It is null while another mode runs or after
        /// the tray or shake code stops it, and scan starts one on demand.
        /// </summary>
        public IScanMode m_scan_mode;

        /// <summary>
        /// Setup mode, assigned only while shake runs and cleared before shake returns.
        /// </summary>
        public ISetupMode m_setup_mode;


        /// <summary>
        /// Returns 0 when a connection was made and initialization started. Returns 1 when
        /// connecting threw or when the call turned an existing connection off.
        /// </summary>
        public byte connect()
        {

            // Logs the template folder path that getCleanMethodFiles copies from.
            Console.WriteLine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Stilla\CrystalReader\Resources\Template Method");


            if (!m_connected)
            {
                // The service is reached on the loopback address and port; the timeout is passed
                // to the factory along with the two callbacks below.
                const string ip_addr = "127.0.0.1";
                const int ip_port = 33001;
                const int timeout = 2000;


                // Errors reported through this callback are only logged as a fixed word, and the
                // exception itself is dropped.
                Action<Exception> handleException = ex =>
                {
                    Console.WriteLine("Exception");
                };
                            
                // On loss of connection, scan mode is first restarted through clean_status. Both
                // it and the proxy are then disposed and nulled, so a later connect starts from
                // scratch.
                Action onConnectionLost = () =>
                {
                    clean_status();
                    m_scan_mode.Dispose();
                    m_reader.Dispose();
                    m_reader = null;
                    m_scan_mode = null;
                    m_connected = false;
                };

                // A proxy left from an earlier connect is released before it is replaced, and
                // its scan mode with it.
                if (m_reader != null)
                {
                    m_reader.Dispose();
                    m_scan_mode = null;
                }

                try
                {
                    // If Connect or StartInit throws, only the message is logged, m_connected
                    // stays false and 1 is returned.
                    m_reader = ClientFactory.Connect(ip_addr, ip_port, timeout, handleException, onConnectionLost);
                    m_reader.StartInit(iAmDoingNothing);
                    // Set as soon as StartInit has been called; its outcome goes to
                    // iAmDoingNothing and is not checked.
                    this.m_connected = true;

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }


            }
            else
            {
                // A second call does not reconnect; it only drops the flag, and the proxy stays
                // open until the next call replaces it.
                this.m_connected = false;
            }

            if (m_connected)
            {
                return 0;
            }
            return 1;
        }




        /// <summary>
        /// Restarts scan mode before asking the instrument to shut down. Its callback,
        /// performShutdownActions, then disposes and nulls the proxy, so connect must be called
        /// again before any other method.
        /// </summary>
        public void shutdown()
        {
            clean_status();
            m_reader.StartShutdown(performShutdownActions);
        }

        /// <summary>
        /// The running mode is stopped and the scan mode reference dropped before the unload, so
        /// the next scan starts a new scan mode.
        /// </summary>
        public void open_tray()
        {
            m_reader.StopMode();
            m_scan_mode = null;
            m_reader.StartUnloadSample(iAmDoingNothing);
        }

        /// <summary>
        /// Same sequence as open_tray, but it starts a sample load.
        /// </summary>
        public void close_tray()
        {
            m_reader.StopMode();
            m_scan_mode = null;
            m_reader.StartLoadSample(iAmDoingNothing);
        }

        public string get_reader_id()
        {
            return m_reader.InstrumentId;
        }

        public string get_reader_status()
        {
            return m_reader.CurInstrumentStatus.ToString();
        }




        /// <summary>
        /// Stops whatever mode is running and leaves a freshly started scan mode in m_scan_mode.
        /// </summary>
        private void clean_status()
        {
            m_reader.StopMode();
            m_scan_mode = null;
            m_scan_mode = m_reader.StartMode<IScanMode>();
        }

        /// <summary>
        /// Shared completion callback that ignores the status; callers using it neither wait on nor
        /// check the outcome.
        /// </summary>
        private void iAmDoingNothing(AsyncStatus asyncStatus) { }



        /// <summary>
        /// Runs 6 rounds per requested minute. Each round visits sapphire areas A3, D3, D1 or
        /// otherwise A6, H6, H1, then returns to A1. For example, 2 minutes gives 12 rounds of 4
        /// moves.
        /// </summary>
        private void shakeLongMovement(int duration_in_minute, bool is_sapphire)
        {
            int mov_per_min = 6;

            for (int i = 0; i < mov_per_min * duration_in_minute; i++)
            {

                if (is_sapphire)
                {
                    m_setup_mode.StartMoveToScanArea(1, "A3", iAmDoingNothing);
                    m_setup_mode.StartMoveToScanArea(1, "D3", iAmDoingNothing);
                    m_setup_mode.StartMoveToScanArea(1, "D1", iAmDoingNothing);
                }
                else
                {
                    m_setup_mode.StartMoveToScanArea(1, "A6", iAmDoingNothing);
                    m_setup_mode.StartMoveToScanArea(1, "H6", iAmDoingNothing);
                    m_setup_mode.StartMoveToScanArea(1, "H1", iAmDoingNothing);
                }

                m_setup_mode.StartMoveToScanArea(1, "A1", iAmDoingNothing);
            }
        }
        
        
        /// <summary>
        /// Sweeps a grid of points across the scan area 6 times per requested minute, alternating
        /// forward and backward passes.
        /// </summary>
        private void shakeQuickMovement(int duration_in_minute)
        {
            int mov_per_min = 6;

            // Width is floored and height rounded to whole millimetres, and the steps below are
            // also rounded to whole numbers.
            float width = Convert.ToInt32(System.Math.Floor(m_setup_mode.ScanAreaMm.Width));
            float height = Convert.ToInt32(m_setup_mode.ScanAreaMm.Height);
            
            float subdW = 4;
            float subdH = 3;

            // Tour de passe-passe !
            // (plusieurs mouvements du scanneur optique sur la surface de scan)
            for (int i = 0; i < mov_per_min * duration_in_minute; i++)
            {
                // Odd i walks up from the area's origin, while even i, including the first pass,
                // walks down from the far corner. For example, width 40 and height 30 give steps
                // of 10: forward passes visit x 0 to 30 and y 0 to 20, backward passes x 40 to 10
                // and y 30 to 10, 12 points each.
                if (Convert.ToBoolean(i % 2))
                {
                    for (float x = 0; x < width; x+=Convert.ToInt32(width/subdW))
                    {
                        for (float y = 0; y < height; y+=Convert.ToInt32(height/subdH))
                        {
                            float x0 = m_setup_mode.ScanAreaMm.X + x;
                            float y0 = m_setup_mode.ScanAreaMm.Y + y;
                            m_setup_mode.StartMoveWithinScanArea(new PointF(x0, y0), iAmDoingNothing); 
                        }
                    }
                }
                else
                {
                    for (float x = width; x > 0; x-=Convert.ToInt32(width/subdW))
                    {
                        for (float y = height; y > 0; y-=Convert.ToInt32(height/subdH))
                        {
                            float x0 = m_setup_mode.ScanAreaMm.X + x;
                            float y0 = m_setup_mode.ScanAreaMm.Y + y;
                            m_setup_mode.StartMoveWithinScanArea(new PointF(x0, y0), iAmDoingNothing); 
                        }
                    }
                } 
            }
        }



        /// <summary>
        /// Uses setup mode in place of scan mode. It rebuilds the method files with fixed
        /// parameters, moves to A1, sweeps for nb_minutes, then stops setup mode and restarts scan
        /// mode.
        /// </summary>
        public void shake(bool is_sapphire, int nb_minutes)
        {
            
            m_reader.StopMode();
            m_scan_mode = null;

            getCleanMethodFiles();
            updateGoodSVMPDFile(is_sapphire);
            // A fixed z of 0.750 and exposure 1 per colour are written into the method files
            // before setup mode is initialized on that folder.
            updateScanParameters(0.750f, 1, 1, 1);

            m_setup_mode = m_reader.StartMode<ISetupMode>();
            string documents = Environment.GetEnvironmentVariable("USERPROFILE") + @"\Documents\Method";
            m_setup_mode.Init(documents + @"\Remote");

            m_setup_mode.StartMoveToScanArea(1, "A1", iAmDoingNothing);
            shakeQuickMovement(nb_minutes);

            m_reader.StopMode();
            m_setup_mode = null;
            m_scan_mode = m_reader.StartMode<IScanMode>();
        }




        /// <summary>
        /// Shutdown completion callback that ignores the status and releases the proxy, leaving the
        /// controller as it was before the first connect.
        /// </summary>
        private void performShutdownActions(AsyncStatus asyncStatus)
        {
            m_scan_mode = null;
            this.m_connected = false;
            m_reader.Dispose();
            m_reader = null;
        }



        /// <summary>
        /// The order matters: the folder is rebuilt from the template, the .svmpd variant chosen,
        /// and parameters and chamber id substituted before zipping, so the archive carries this
        /// call's values.
        /// </summary>
        public void scan(string chamber_id, float z_value, int red_led_expo, int blue_led_expo, int green_led_expo, bool is_sapphire)
        {
            if (m_scan_mode == null)
            {
                m_scan_mode = m_reader.StartMode<IScanMode>();
            }

            getCleanMethodFiles();
            updateGoodSVMPDFile(is_sapphire);
            updateScanParameters(z_value, red_led_expo, blue_led_expo, green_led_expo);
            updateChamberID(chamber_id);

            zipmethodfolder();
            // The archive is opened read-only for the StartScan call and closed when it returns.
            // Both result handlers discard their arguments.
            using (var fileStream = new FileStream(Environment.GetEnvironmentVariable("USERPROFILE") + @"\Documents\NaicaMethod.zip", FileMode.Open, FileAccess.Read))
            {
                m_scan_mode.StartScan("Prism3Job", fileStream, OnScanPosFinishedHandler, OnFinishedHandler);
            }
        }


        /// <summary>
        /// Needs a fresh template copy, because File.Move throws if Remote.svmpd already exists or
        /// the chosen variant is missing. The other variant is deleted so only Remote.svmpd
        /// remains.
        /// </summary>
        private void updateGoodSVMPDFile(bool is_sapphire)
        {
            string documents = Environment.GetEnvironmentVariable("USERPROFILE") + @"\Documents\Method";
            if (is_sapphire)
            {
                System.IO.File.Move(documents + @"\Remote_Sapphire.svmpd", documents + @"\Remote.svmpd");
                new FileInfo(documents + @"\Remote_Opal.svmpd").Delete();
            }
            else
            {
                System.IO.File.Move(documents + @"\Remote_Opal.svmpd", documents + @"\Remote.svmpd");
                new FileInfo(documents + @"\Remote_Sapphire.svmpd").Delete();
            }
        }


        /// <summary>
        /// Writes the archive beside the Method folder rather than inside it.
        /// </summary>
        private void zipmethodfolder()
        {
            string methoddir = Environment.GetEnvironmentVariable("USERPROFILE") + @"\Documents\Method";
            string zipPath = Environment.GetEnvironmentVariable("USERPROFILE") + @"\Documents\NaicaMethod.zip";
            
            // An old archive is deleted first, because ZipFile.CreateFromDirectory throws when the
            // target file exists.
            if (System.IO.File.Exists(zipPath))
            {
                System.IO.File.Delete(zipPath);
            }
                
            ZipFile.CreateFromDirectory(methoddir, zipPath);
        }


        /// <summary>
        /// Every occurrence of the word chamber_id in Remote.svsjd is replaced by the caller's id.
        /// This works only on a fresh template copy, since the placeholder is gone after
        /// replacement.
        /// </summary>
        private void updateChamberID(string chamber_id)
        {
            string documents = Environment.GetEnvironmentVariable("USERPROFILE") + @"\Documents\Method";
            string svsjdFile = System.IO.File.ReadAllText(documents + @"\Remote.svsjd");
            
            string chamber_id_key = "chamber_id";
            svsjdFile = svsjdFile.Replace(chamber_id_key, chamber_id);
            
            System.IO.File.WriteAllText(documents + @"\Remote.svsjd", svsjdFile);
        }

        /// <summary>
        /// Placeholder words in Remote.svexp and Remote.svmpd are replaced as plain text, every
        /// occurrence each time.
        /// </summary>
        private void updateScanParameters(float z_value, int red_led_expo, int blue_led_expo, int green_led_expo)
        {
            string documents = Environment.GetEnvironmentVariable("USERPROFILE") + @"\Documents\Method";

            // Expositions
            string svexpFile = System.IO.File.ReadAllText(documents + @"\Remote.svexp");

            string expo_green_key = "expo_green";
            string expo_red_key = "expo_red";
            string expo_blue_key = "expo_blue";
            svexpFile = svexpFile.Replace(expo_green_key, green_led_expo.ToString());
            svexpFile = svexpFile.Replace(expo_red_key, red_led_expo.ToString());
            svexpFile = svexpFile.Replace(expo_blue_key, blue_led_expo.ToString());
            
            System.IO.File.WriteAllText(documents + @"\Remote.svexp", svexpFile);


            // ZScan et expos (aussi)
            string svmpdFile = System.IO.File.ReadAllText(documents + @"\Remote.svmpd");

            string z_value_key = "z_value";
            // z is formatted with en-US culture so its decimal separator is a dot, for example
            // 0.75 rather than 0,75. The integer exposures use the current culture.
            svmpdFile = svmpdFile.Replace(z_value_key, z_value.ToString(CultureInfo.GetCultureInfo("en-US")));
            svmpdFile = svmpdFile.Replace(expo_green_key, green_led_expo.ToString());
            svmpdFile = svmpdFile.Replace(expo_red_key, red_led_expo.ToString());
            svmpdFile = svmpdFile.Replace(expo_blue_key, blue_led_expo.ToString());
            
            System.IO.File.WriteAllText(documents + @"\Remote.svmpd", svmpdFile);
        }


        /// <summary>
        /// Deletes the files of dir and, recursively, its subdirectories, but keeps dir itself.
        /// </summary>
        private void emptyDir(string dir)
        {
            DirectoryInfo directory = new DirectoryInfo(dir);

            foreach (FileInfo file in directory.GetFiles()) { file.Delete(); }
            foreach (DirectoryInfo subDirectory in directory.GetDirectories())
            {
                subDirectory.Delete(true);
            }
        }


        /// <summary>
        /// Copies a directory tree, creating the target as needed and overwriting files of the same
        /// name.
        /// </summary>
        public static void Copy(string sourceDirectory, string targetDirectory)
        {
            DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
            DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);

            CopyAll(diSource, diTarget);
        }

        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            Directory.CreateDirectory(target.FullName);
            
            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                fi.CopyTo(System.IO.Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Replaces Documents\Method under the user profile with a fresh copy of the template
        /// folder. Each scan or shake therefore starts from unsubstituted placeholders and both
        /// .svmpd variants.
        /// </summary>
        private void getCleanMethodFiles()
        {
            string template_path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Stilla\CrystalReader\Resources\Template Method";
            string documents = Environment.GetEnvironmentVariable("USERPROFILE") + @"\Documents\Method";

            if (Directory.Exists(documents))
            {
                emptyDir(documents);
                Directory.Delete(documents, true);
            }
            
            Directory.CreateDirectory(documents);

            Copy(template_path, documents);

        }




        /// <summary>
        /// Scan position and completion results are dropped here, so scan reports nothing back to
        /// its caller.
        /// </summary>
        private void OnScanPosFinishedHandler(ScanPositionResult args) { }


        private void OnFinishedHandler(ScanFinishedResult args) { }

    }
}
