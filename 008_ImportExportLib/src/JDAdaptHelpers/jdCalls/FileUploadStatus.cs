using System.Windows;
using System.Net.Http;
using System.Net.Http.Headers;
using AgGateway.ADAPT.ApplicationDataModel.Documents;

namespace ImportExportLib.JDAdaptHelpers.jdCalls
{
    /// <summary>
    /// Provides the status related to uploading a file to a connected API
    /// </summary>
    public enum FileUploadStatus { None, Uploading, Complete, Failed, Cancelled };
}
