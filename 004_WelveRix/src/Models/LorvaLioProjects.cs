using CommonLib.HelperCode;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static NGettext.Wpf.Translation;

namespace WelveRix.Models
{
    public class LorvaLioProjects : NotifyPropertyChanged
    {
        //===========================================================================
        // Properties as part of the "Add LorvaLio Project" window

        // A list of all available project filenames that the user has saved either by exporting, or using the dialog below
        private ObservableCollection<string> _savedFileNames = new ObservableCollection<string>();
        public ObservableCollection<string> SavedFileNames
        {
            get { return _savedFileNames; }
            set { setValue(ref _savedFileNames, value); }
        }

        // A list of all available .TCI filenames. FileNameWithPath is less "efficient" but we liked Filename and Directory path from list.
        private ObservableCollection<FileInfo> _projectFileNames = new ObservableCollection<FileInfo>();
        public ObservableCollection<FileInfo> ProjectFileNames
        {
            get { return _projectFileNames; }
            set { setValue(ref _projectFileNames, value); }
        }


        // Status of the first "window" where the user can choose the LorvaLio project filename
        private string _status = string.Empty;
        public string Status
        {
            get { return _status; }
            set { setValue(ref _status, value); }
        }
        

        // Status/scanning of the drive for TCI files
        private bool _scanInProgress = false;
        public bool ScanInProgress
        {
            get { return _scanInProgress; }
            set { setValue(ref _scanInProgress, value); }
        }

        // Used to cancel the file scan to find all TCI files
        private CancellationTokenSource _cancelFileScan = new CancellationTokenSource();

        /// <summary>
        /// Refreshes the project list from the saved filenames and starts a background scan of all hard drives for more .tci files.
        /// </summary>
        public void FindAllProjects(params string[] excludedFolders)
        {
            _cancelFileScan.Cancel();
            _cancelFileScan.Dispose();

            _cancelFileScan = new CancellationTokenSource();

            // Clear the current file names
            ProjectFileNames.Clear();

            Status = _("Scanning.");
            ScanInProgress = true;

            foreach (var savedFile in SavedFileNames.ToList())  // the collection is modified in the loop. Use the clone/ToList
            {
                if (!File.Exists(savedFile) && (Path.GetExtension(savedFile).ToUpperInvariant() == (".tci".ToUpperInvariant()) || Path.GetExtension(savedFile).ToUpperInvariant() == (".LorvaLioProject".ToUpperInvariant())) || excludedFolders.Any(path => savedFile.ToUpperInvariant().Contains(path.ToUpperInvariant())))
                {
                    // Named file no longer exists or is in an excluded folder
                    SavedFileNames.Remove(savedFile);
                }
                else
                {
                    ProjectFileNames.Add(new FileInfo(savedFile));
                }

                if (_cancelFileScan.IsCancellationRequested)
                {
                    Status = _("Scanning cancelled.");
                    ScanInProgress = false;
                }
            }

            // The background thread marches through all the directories on all hard drives
            // searching for more .tci files
            var so_far = SavedFileNames.ToList();
            var scanSource = _cancelFileScan;
            var scanToken = scanSource.Token;
            Task.Run(() =>
            {
                Parallel.ForEach(FileHelpers.GetAllHardDrives(), drive =>
                {
                    try
                    {
                        var files = FileHelpers.FindAllFiles(drive.RootDirectory.FullName, scanToken, ".tci");
                        foreach (var file in files)
                        {
                            var fileInfo = new FileInfo(file);
                            string upperCaseFilename = fileInfo.FullName.ToUpperInvariant();
                            // Some of these are time wasting or the directories return file wih messages like Access denied
                            if (!upperCaseFilename.Contains("\\$RECYCLE.BIN\\") &&
                                !excludedFolders.Any(path => upperCaseFilename.Contains(path.ToUpperInvariant())))
                            {
                                Application.Current.Dispatcher.Invoke(() => Status = _("Scanning. Found") + " " + fileInfo.FullName, DispatcherPriority.Background);

                                if (!so_far.Any(saved => saved.ToUpperInvariant() == fileInfo.FullName.ToUpperInvariant()))
                                {
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        SavedFileNames.Add(fileInfo.FullName);
                                        ProjectFileNames.Add(fileInfo);
                                    }), DispatcherPriority.Background); // Background so app stays responsive
                                }
                            }

                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                });

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // The scan is over, unless a newer scan has replaced this one
                    if (scanSource != _cancelFileScan)
                        return;
                    Status = _("Last scan complete at") + " " + DateTime.Now.ToShortTimeString();
                    ScanInProgress = false;
                }));
            });
        }

        public void CancelFindAllProjects()
        {
            _cancelFileScan.Cancel();
        }

        public void RemoveFromList(string fullPathName)
        {
            SavedFileNames.Remove(fullPathName);

            var info = ProjectFileNames.Where(fi => fi.FullName == fullPathName).FirstOrDefault();
            if (info != null)
            {
                DispatcherHelper.RunOnUI<bool>(() => ProjectFileNames.Remove(info));
            }
        }
    }
}
