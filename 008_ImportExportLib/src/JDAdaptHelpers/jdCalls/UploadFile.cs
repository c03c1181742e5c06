/*
 * Uploads one local file to a given link on a background thread and reports the outcome through a
 * callback. Upload marks the status Uploading and hands the push to a BackgroundWorker that calls
 * JdApiCalls.PushFile. When the worker finishes, it either marks the status Failed and passes the
 * error message to the callback or marks the status Complete and passes an empty string.
 */
using CommonLib.HelperCode;
using JohnDeereInterface;
using System;
using System.ComponentModel;
using System.IO;

namespace ImportExportLib.JDAdaptHelpers.jdCalls
{
    [PropertyChanged.DoNotNotify]
    public class UploadFile : NotifyPropertyChanged
    {
        public UploadFile(FileInfo fileInfo, JdApiCalls jdApiCalls, string jdFileLink)
        {
            FileToUpload = fileInfo;
            JdFileLink = jdFileLink;
            ApiCalls = jdApiCalls;
        }

        public void Upload(Action<string> completed)
        {
            UploadStatus = FileUploadStatus.Uploading;
            // The link and path are copied into locals before the worker starts, so later changes
            // to JdFileLink or FileToUpload do not affect this upload.
            var link = JdFileLink;
            var n = FileToUpload.FullName;
            BackgroundWorker uploadWorker = new BackgroundWorker() { WorkerReportsProgress = true };
            uploadWorker.DoWork += (s, args) =>
            {
                ApiCalls.PushFile(link, n);
                args.Result = null;
            };
            uploadWorker.RunWorkerCompleted += (s, args) =>
            {
                // On failure the status is set to Failed; the callback's non-empty text also
                // tells the caller the upload failed.
                if (args.Error != null)
                {
                    UploadStatus = FileUploadStatus.Failed;
                    completed(args.Error.Message);
                    return;
                }
                // RunWorkerCompleted runs on the thread that started the worker when that thread
                // has a synchronization context, such as the WPF UI thread, so status changes
                // reach bindings there.
                UploadStatus = FileUploadStatus.Complete;
                completed("");
            };
            uploadWorker.ProgressChanged += (s, args) =>
            {
            };
            uploadWorker.RunWorkerAsync();
        }
        public FileInfo FileToUpload { get; set; }
public string JdFileLink { get; set; }
public JdApiCalls ApiCalls { get; set; }
private FileUploadStatus _uploadStatus;
public FileUploadStatus UploadStatus
{
    get { return _uploadStatus; }
    set { setValue(ref _uploadStatus, value, nameof(UploadStatus)); }
}
    }
}
