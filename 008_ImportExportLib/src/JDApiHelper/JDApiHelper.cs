/*
 * Drives a window that browses and edits data in John Deere Operations Center (JDOC): it lists
 * partner organizations, then the fields of the chosen organization, then the operations or layer
 * images of the chosen field, and it also uploads files and layers and deletes layers. Every
 * method reads and writes one shared MyJdTaskData, so the order is list organizations, pick one,
 * load its fields, pick a field, then load its tasks. Each fetch first writes a placeholder or
 * clears the lists, then runs the request on a thread-pool task inside a BusyStatus scope and a
 * telemetry scope. When the request finishes, the task swaps in the real collections. Uploads and
 * deletes finish by dispatching FetchTasksOfSelectedField to the UI thread, which reloads the
 * field's layer images. Server errors appear as nonblocking messages, and ERROR_MESSAGE_401 is
 * appended when the exception text contains "401".
 */
using CommonLib;
using CommonLib.HelperCode;
using Ionic.Zip;
using ImportExportLib.JDAdaptHelpers.jdCalls;
using JohnDeereInterface;
using JohnDeereInterface.Jd.JdStructures;
using MapLib;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Reflection;
using FieldInfo = ImportExportLib.JDAdaptHelpers.jdCalls.FieldInfo;

namespace ImportExportLib.JDApiHelper
{
    /// <summary>
    /// Stateless helpers: all state lives in the MyJdTaskData, JdApiCalls and BusyStatus objects
    /// that the caller passes in, so the same instances must be passed across the whole browse
    /// sequence.
    /// </summary>
    public static class JDApiHelper
    {
        /// <summary>
        /// Guard called first by every method here that calls the API; DeleteUploadImages does not
        /// call it. It returns false after showing a blocking message and logging a telemetry
        /// event, so callers simply return.
        /// </summary>
        public static bool ApiNullCheck(JdApiCalls jdApiCalls)
        {
            if (jdApiCalls == null)
            {
                MessageBoxHelper.Show(Translation._("Try refreshing/closing the window and try again"), "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, null);
                Telemetry.TrackFunction("JDOC", "No JdApiCalls");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Search organization from JohnDeere and update list on UI
        /// </summary>
        public static void GetPartnerOrganization(JdApiCalls jdApiCalls, MyJdTaskData data, BusyStatus busyStatus)
        {
            // Returns at once when there is no API object, and no placeholder is written in that
            // case.
            if (!ApiNullCheck(jdApiCalls))
                return;
            //use Task.Run but not await to show busy.
            Task.Run(() =>
            {
                // The busy indicator stays up for as long as the using block runs, so it covers
                // the network call and the list replacement, and it ends even when an exception is
                // caught.
                using (busyStatus.Start(Translation._("Searching organizations")))
                {
                    using (Telemetry.TrackFunction("JDOC search organization"))
                    {
                        try
                        {
                            // A single "Loading..." item is shown while the request runs. It is
                            // then replaced by the filtered list on success or by a single
                            // "Failed" item on error.
                            data.PartnerOrgs = new ObservableCollection<JdOrganizationItem>
                            {
                                new JdOrganizationItem
                                {
                                    Name = "Loading..."
                                }
                            };
                            // When no organization is selected, the null-conditional chain passes
                            // null partnerships to GetPartnerOrgs.
                            var partners = jdApiCalls.GetPartnerOrgs(data?.SelectedOrganization?.Partnerships);
                            //Filter Get only org which has fields link. Then user could login to JDOC.
                            partners = partners.Where(o => o.Links.Where(V => V.Rel == "fields").Count() > 0).ToList();
                            // A new collection is assigned rather than the old one being changed,
                            // so a binding on PartnerOrgs sees one property change with the
                            // complete list.
                            data.PartnerOrgs = new ObservableCollection<JdOrganizationItem>(partners);
                        }
                        catch (Exception ex)
                        {
                            // The 401 check looks only at the exception message text. For example,
                            // a message containing "401 Unauthorized" adds the access-denied
                            // explanation between the generic line and the raw message.
                            MessageBoxHelper.ShowNonblocking(Translation._("Error") + ": " + Translation._("Failed to read data from server due to an error in John Deere Operation Center.") + Environment.NewLine + (ex.Message.Contains("401") ? ERROR_MESSAGE_401 : "")
                                                            + Environment.NewLine + Environment.NewLine + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                            Telemetry.TrackException(ex);
                            data.PartnerOrgs = new ObservableCollection<JdOrganizationItem>
                            {
                                new JdOrganizationItem
                                {
                                    Name = "Failed"
                                }
                            };
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Put fields in selected partner organization to the data.Fields list.
        /// </summary>
        public static void GetFieldsOfSelectedPartnerOrg(JdApiCalls jdApiCalls, MyJdTaskData data, BusyStatus busyStatus, MyJdTaskWindowTypes type)
        {
            //Check link has field to avoid clock.
            //This method could also be called when field select changed, Design must not to create loop

            if (!ApiNullCheck(jdApiCalls))
                return;
            // Leaves Fields untouched when nothing is selected or the organization has no links at
            // all.
            if (data == null || data.SelectedPartnerOrg == null || data.SelectedPartnerOrg.Links == null)
                return;
            // The Rel comparison is exact and case-sensitive, unlike ContainsWord used for
            // operation links.
            JdLink link = data.SelectedPartnerOrg.Links.Where(l => l.Rel == "fields")?.FirstOrDefault();
            // An organization without a fields link gets a single "No Fields" item, and the method
            // returns before any background work. Like the other placeholders here, the item
            // carries one active boundary.
            if (link == null)
            {
                //Set [No fields] if org has no field link. Update UI and return
                data.Fields = new ObservableCollection<FieldInfo>
                {
                    new FieldInfo
                    {
                        JdFieldInfo = new JdFieldItem
                        {
                            Name = "No Fields",
                            Boundaries = new List<JdBoundaryItem>{new JdBoundaryItem{Active = true } }
                        }
                    }
                };
                // Returns before clearing the selection, so this case also keeps OrgForFields and
                // the operation lists unchanged.
                return;
            }
            // Upload windows only need the link check above. They return here with the existing
            // Fields, selection and operation lists left as they were.
            if (type == MyJdTaskWindowTypes.UploadFile || type == MyJdTaskWindowTypes.UploadJDShapefile)
                return;

            //Clear once and reset to make sure of ticking off the check marks.
            data.SelectedField = null;
            // OrgForFields stays null until a fetch succeeds, so it always names the organization
            // that the current Fields list came from.
            data.Fields = null;
            data.OrgForFields = null;
            data.FieldOperations = null;
            data.LayerImageItems = null;
            data.OverlayImageLinks = null;

            //Set [Loading..] to Fields while bakground processing
            data.Fields = new ObservableCollection<FieldInfo>
            {
                new FieldInfo
                {
                    // The loading placeholder is written on the calling thread before the task
                    // starts, so the UI shows it immediately.
                    JdFieldInfo = new JdFieldItem
                    {
                        Name = "Loading..",
                        Boundaries = new List<JdBoundaryItem>{new JdBoundaryItem{Active = true } }
                    }
                }
            };

            // Captures the organization being requested so that a slower earlier request cannot
            // overwrite the fields of an organization picked later.
            JdOrganizationItem requestedOrg = data.SelectedPartnerOrg;
            Task.Run(() =>
            {
                using (busyStatus.Start(Translation._("Fetching fields")))
                {
                    // The telemetry tags are read inside the task, so they record whatever
                    // organization is selected when the task starts running.
                    using (Telemetry.TrackFunction("JDOC search field", ("Organization", data.SelectedPartnerOrg.Name), ("Uri", link.Uri)))
                    {
                        try
                        {
                            // Clients, farms and boundaries are embedded in the same response;
                            // ReadFieldFullPath later relies on the embedded clients and farms.
                            var fields = jdApiCalls.Resources.GetList<JdFieldItem>(link.Uri + "?embed=clients,farms,boundaries", true);
                            //Use Foreach then add one by one, because bug when add with fields.GetRange(0, 10).Select(f => new FieldInfo { JdFieldInfo = f });
                            ObservableCollection<FieldInfo> fieldInfos = new ObservableCollection<FieldInfo>();
                            // Items are added one at a time into a new collection that is not yet
                            // bound, so the UI gets one assignment at the end.
                            foreach (JdFieldItem f in fields)
                            {
                                // Fields returned without links are dropped from the list.
                                if (f.Links != null)
                                    fieldInfos.Add(new FieldInfo { JdFieldInfo = f });
                            }
                            // If the user switched organization while this request ran, the result
                            // is discarded. For example, if the user selects org A and then org B,
                            // A's late reply is ignored and B's request sets the list.
                            if (!ReferenceEquals(data.SelectedPartnerOrg, requestedOrg))
                                return;
                            data.Fields = fieldInfos;
                            // Set after Fields so that the pair always describes the same
                            // organization once the fetch succeeds.
                            data.OrgForFields = requestedOrg;   
                        }
                        catch (Exception ex)
                        {
                            MessageBoxHelper.ShowNonblocking(Translation._("Error") + ": " + Translation._("Failed to read data from server due to an error in John Deere Operation Center.") + Environment.NewLine + (ex.Message.Contains("401") ? ERROR_MESSAGE_401 : "")
                                    + Environment.NewLine + Environment.NewLine + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                            Telemetry.TrackException(ex);
                            // On error the list becomes a single "Failed" item, and OrgForFields
                            // stays null from the earlier reset.
                            data.Fields = new ObservableCollection<FieldInfo>
                            {
                                new FieldInfo
                                {
                                    JdFieldInfo = new JdFieldItem
                                    {
                                        Name = "Failed",
                                        Boundaries = new List<JdBoundaryItem>{new JdBoundaryItem{Active = true } }
                                    }
                                }
                            };
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The default type ReadImage is what the upload and delete refreshes use, so those
        /// refreshes reload layer images.
        /// </summary>
        public static void FetchTasksOfSelectedField(JdApiCalls jdApiCalls, MyJdTaskData data, BusyStatus busyStatus, MyJdTaskWindowTypes type = MyJdTaskWindowTypes.ReadImage)
        {
            if (!ApiNullCheck(jdApiCalls))
                return;
            // Both an organization and a field must be selected, because the field's JdFieldInfo
            // is what gets queried.
            if (data == null || data.SelectedPartnerOrg == null || data.SelectedField == null)
                return;

            // Only these five window types load anything. Any other type returns before the lists
            // are cleared.
            if (type != MyJdTaskWindowTypes.ReadFieldOperation  && type != MyJdTaskWindowTypes.ReadShapefile && type != MyJdTaskWindowTypes.ReadImage && type != MyJdTaskWindowTypes.ReadAdaptMap && type != MyJdTaskWindowTypes.UploadLayer)
                return;

            // The three result lists are cleared on the calling thread before the task starts, so
            // stale entries from a previous field disappear at once.
            data.FieldOperations = null;
            data.LayerImageItems = null;
            data.OverlayImageLinks = null;
            string trackFunction = "field operation";
            // ReadImage, ReadAdaptMap and UploadLayer load layer images. ReadFieldOperation and
            // ReadShapefile load field operations. This label only names the telemetry event.
            if (type == MyJdTaskWindowTypes.ReadImage || type ==MyJdTaskWindowTypes.ReadAdaptMap || type ==MyJdTaskWindowTypes.UploadLayer)
                trackFunction = "layer image";
            Task.Run(() =>
            {
                using (busyStatus.Start(Translation._("Loading Operations")))
                {
                    // This method keeps the tracker and reports exceptions through it, so the
                    // error is attached to this telemetry scope.
                    using (var tracker = Telemetry.TrackFunction("JDOC search " + trackFunction, ("Field name", data.SelectedField.JdFieldInfo.Name)))
                    {
                        try
                        {                           
                            if (type == MyJdTaskWindowTypes.ReadImage || type == MyJdTaskWindowTypes.ReadAdaptMap || type == MyJdTaskWindowTypes.UploadLayer)
                            {
                                // Layer-image types fill only LayerImageItems, and FieldOperations
                                // stays null.
                                data.LayerImageItems = JD_Shapefile_Import.getLayerImagesOfSelectedField(jdApiCalls, data.SelectedField.JdFieldInfo);
                            }
                            else
                            {
                                // Must be assigned before ReadImageLinks runs, because that method
                                // reads data.FieldOperations.
                                data.FieldOperations = JD_Shapefile_Import.getTasksOfSelectedField(jdApiCalls, data.SelectedField.JdFieldInfo);
                                if (type == MyJdTaskWindowTypes.ReadShapefile)
                                {
                                    //Find fetch link for readImage here to avoid this overhead
                                    data.OverlayImageLinks = ReadImageLinks(data);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            tracker.TrackException(ex);
                            MessageBoxHelper.ShowNonblocking(Translation._("Error") + ": " + Translation._("Failed to read data from server due to an error in John Deere Operation Center.") + Environment.NewLine  + (ex.Message.Contains("401") ? ERROR_MESSAGE_401 : "")
                                    + Environment.NewLine + Environment.NewLine + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                            // The "Failed" placeholder always goes into FieldOperations, even for
                            // the layer-image types.
                            data.FieldOperations = new JdFieldOperation[] 
                            {
                            new JdFieldOperation {Name = "Failed"}
                            }.ToObservable();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Builds the list of operation links used as overlay image sources. It returns null rather
        /// than an empty collection when there are no operations, and callers must allow for that.
        /// </summary>
        public static ObservableCollection<JdLink> ReadImageLinks(MyJdTaskData data)
        {
            var observableCollection = new ObservableCollection<JdLink>();
            if (data.FieldOperations.Count > 0)
            {
                foreach (JdFieldOperation fieldOperation in data.FieldOperations)
                {
                    // The display prefix falls back in order: crop name, then product name, then
                    // operation type. For example, if the crop is empty and the product is "P1",
                    // the prefix is "P1".
                    var name = !string.IsNullOrEmpty(fieldOperation.cropName) ? fieldOperation.cropName : !string.IsNullOrEmpty(fieldOperation.product?.name) ? fieldOperation.product?.name : fieldOperation.fieldOperationType;
                    // A link is kept only when its Uri contains "fieldOperations" and its Rel
                    // contains neither "self" nor "measurementTypes", ignoring case. A link with a
                    // null Uri or Rel is never kept, because ContainsWord returns false on null.
                    foreach (JdLink jdLink in fieldOperation.Links.Where(link => ContainsWord(link.Uri, "fieldOperations", true)).Where(link => ContainsWord(link.Rel, "self", false)).Where(link => ContainsWord(link.Rel, "measurementTypes", false)).Select(link => new JdLink
                    {
                        Rel = name + " " + link.Rel,
                        Uri = link.Uri,
                        Followable = link.Followable,
                        fieldOperationType = fieldOperation.fieldOperationType,
                        startDateString = fieldOperation.startDateString,
                    }).ToList())
                    {
                        // Each kept link is a new JdLink whose Rel is prefixed with the operation
                        // name, and it carries the operation type and start date for later display
                        // and sorting.
                        observableCollection.Add(jdLink);
                    }
                }
            }
            else
                observableCollection = null;
            // Returns null when FieldOperations had no items.
            return observableCollection;
        }

        /// <summary>
        /// Upload to John Deere files portal from temp file：FileName
        /// </summary>
        public static void uploadFileToJD(JdApiCalls jdApiCalls, MyJdTaskData data, BusyStatus busyStatus, MyJdTaskWindowTypes type, string fileName)
        {
            // Every check below shows a nonblocking message and returns before any task is
            // started.
            if (!ApiNullCheck(jdApiCalls))
                return;
            if (data == null || data.SelectedPartnerOrg == null)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Select the place you want to upload."), "", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            //Find the org which has upload link
            JdLink link = data.SelectedPartnerOrg.Links.Where(l => l.Rel == "uploadFile")?.FirstOrDefault();
            // Only the selected organization is searched for an exact "uploadFile" link, and there
            // is no fallback to other organizations.
            if (link == null)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Selected organization doesn't have the link to upload files."), "", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            if (string.IsNullOrEmpty(fileName))
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Failed to create file to upload"), "", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            //start uploading
            Task.Run(() =>
            {
                // The busy scope covers zipping, reading the file and the upload request.
                using (busyStatus.Start(Translation._("Uploading files")))
                {
                    using (Telemetry.TrackFunction("JDOC upload file", ("Organization", data.SelectedPartnerOrg.Name), ("Uri", link.Uri), ("File name", Path.GetFileName(fileName))))
                    {
                        // For UploadFile the name is rebased into the curve temp folder, and that
                        // whole folder is zipped into a file written inside the same folder. For
                        // UploadJDShapefile the name is only rebased into the shapefile temp
                        // folder. Other types upload fileName as given.
                        try
                        {
                            //Zip file
                            if (type == MyJdTaskWindowTypes.UploadFile)
                            {
                                //Acquire file name like Curves_xxxx-xx-xxTxx-xx-xx.zip
                                fileName = Path.Combine(GlobalProperties.CurverUploadTempFolder, fileName);
                                //Create zip file from the folder created for uploading
                                using (ZipFile zip = new ZipFile())
                                {
                                    //Add all dirs and files in the data to the zip file
                                    zip.AddDirectory(GlobalProperties.CurverUploadTempFolder);
                                    //Save the zip file in the temp dir.
                                    zip.Save(fileName);
                                }
                            }
                            //Set file name to Shapefile
                            else if (type == MyJdTaskWindowTypes.UploadJDShapefile)
                                fileName = Path.Combine(GlobalProperties.ShapefileUploadTempFolder, fileName);

                            // The whole file is read into memory and sent in one request.
                            var response = jdApiCalls.Resources.UploadFile(link.Uri, fileName, File.ReadAllBytes(fileName));
                            // Any non-empty response counts as success. An empty response ends the
                            // upload with no message at all.
                            if (!string.IsNullOrEmpty(response))
                            {
                                // This blocking Yes/No prompt runs on the background task, and the
                                // task waits for the answer.
                                var result = MessageBoxHelper.Show(Translation._("Data was uploaded successfully to John Deere Operations Center.") + Environment.NewLine +
                                    Translation._("Would you like to view it?"), Translation._("Alert"), MessageBoxButton.YesNo, MessageBoxImage.None);

                                if (result == MessageBoxResult.Yes)
                                {
                                    // UseShellExecute opens the address in the user's default
                                    // browser instead of treating it as an executable.
                                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://files.deere.com") { UseShellExecute = true });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures are only reported and logged. Temp files created above are
                            // left in place.
                            MessageBoxHelper.ShowNonblocking(Translation._("Error") + ": " + Translation._("Uploading data was not finished because of unexpected obstacle.") + Environment.NewLine + (ex.Message.Contains("401") ? ERROR_MESSAGE_401 : "")
                                + Environment.NewLine + Environment.NewLine + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                            Telemetry.TrackException(ex);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Upload to John Deere coverage portal from temp file：FileName
        /// </summary>
        public static void uploadLayerToJD(JdApiCalls jdApiCalls, MyJdTaskData data, BusyStatus busyStatus, string fileName, IEnumerable<RasterStoreFast> rasters,
             MyJdTaskWindowTypes MyJdTaskWindowType)
        {
            // Needs a selected field as well as an organization, because the layer is attached to
            // that field.
            if (!ApiNullCheck(jdApiCalls))
                return;
            if (data == null || data.SelectedPartnerOrg == null || data.SelectedField == null)
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Select the place you want to upload."), "", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            if (string.IsNullOrEmpty(fileName))
            {
                MessageBoxHelper.ShowNonblocking(Translation._("Failed to create file to upload"), "", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            //start uploading
            Task.Run(() =>
            {
                // The using blocks close before the finally-dispatched refresh starts its own busy
                // scope on the UI side.
                using (busyStatus.Start(Translation._("Uploading layers")))
                {
                    using (Telemetry.TrackFunction("JDOC upload layer", ("File name", fileName)))
                    {
                        try
                        {
                            // success stays false for any window type other than the two below,
                            // which leads to the error message path.
                            bool success = false;
                            string warning = string.Empty;
                            if (MyJdTaskWindowType == MyJdTaskWindowTypes.ReadImage)
                            {
                                //Export combined rasters
                                UploadToJD_Layer_Export uploadToJD_Layer_Export = new UploadToJD_Layer_Export();
                                // ReadImage sends every raster as one combined layer.
                                success = uploadToJD_Layer_Export.Export(fileName, rasters, data.SelectedField.JdFieldInfo, jdApiCalls);
                                // Exporters report problems through Warning, and that text is
                                // appended to the failure message only when it is not blank.
                                warning = uploadToJD_Layer_Export.Warning;
                            }
                            else if (MyJdTaskWindowType == MyJdTaskWindowTypes.UploadLayer)
                            {
                                UploadToJD_Shapefile_Prescription_Export uploadToJD_Shapefile_Prescription_Export = new UploadToJD_Shapefile_Prescription_Export();
                                // UploadLayer sends only the first raster. An empty sequence
                                // throws here and the exception lands in the catch below.
                                success = uploadToJD_Shapefile_Prescription_Export.Export(fileName, rasters.First(), data.SelectedField.JdFieldInfo, jdApiCalls);
                                warning = uploadToJD_Shapefile_Prescription_Export.Warning;
                            }

                            // Success leads to a blocking prompt that offers to open the layer
                            // viewer in the browser, and failure leads to a nonblocking error.
                            if (success)
                            {
                                var result = MessageBoxHelper.Show(Translation._("Surface was uploaded successfully to John Deere Operations Center.") + Environment.NewLine +
                                Translation._("Would you like to view it?"), Translation._("Alert"), MessageBoxButton.YesNo, MessageBoxImage.None);

                                if (result == MessageBoxResult.Yes)
                                {
                                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://field-analyzer.deere.com/#/field-analyzer") { UseShellExecute = true });
                                }
                            }
                            else
                            {
                                MessageBoxHelper.ShowNonblocking(Translation._("There was an error when uploading your layers, perhaps try again.") + (!string.IsNullOrWhiteSpace(warning) ? Environment.NewLine + warning : ""), Translation._("Error"), MessageBoxButton.OK, MessageBoxImage.None);
                            }
                        }
                        catch (Exception ex)
                        {
                            Telemetry.TrackException(ex);
                            MessageBoxHelper.ShowNonblocking(Translation._("Uploading layers was not finished because of unexpected obstacle.") + Environment.NewLine 
                                + Translation._("If it keeps failing, please check your Internet connection or permission[Setup-Connections] in the JD Operations Center.") + Environment.NewLine + 
                                ex.Message, Translation._("Error"), MessageBoxButton.OK, MessageBoxImage.None);
                        }
                        finally
                        {
                            // Runs after success, failure or exception. It moves the refresh onto
                            // the UI thread at Send priority, and FetchTasksOfSelectedField runs
                            // with its default ReadImage type, so LayerImageItems is reloaded.
                            DispatcherHelper.RunOnUI(() =>
                            {
                            //Read data when we upload again overwriting Float layer
                                FetchTasksOfSelectedField(jdApiCalls, data, busyStatus);
                            }, DispatcherPriority.Send);
                        }
                    }

                }
            });
        }

        /// <summary>
        /// Build up JD field full Path used for temp folder name
        /// </summary>
        public static string ReadFieldFullPath(JdFieldItem fieldItem)
        {
            // Gives "client_farm_field" from the first embedded client and farm. For example,
            // client "C1", farm "F1" and field "North" give "C1_F1_North". Any missing or empty
            // client or farm list throws and yields an empty string.
            try
            {
                return fieldItem.Clients.Clients.First().Name + "_" + fieldItem.Farms.Farms.First().Name + "_" + fieldItem.Name;
                //field names can't be duplicated in the same farm. So no need for adding Active Boundary info.
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// This function is used by both Export and Upload to JD for a few fields.
        /// Export to JD coverage Format
        /// </summary>
        public static JdMapLayerSummaryItem CreateJdMapLayerSummaryItem()
        {
            // Title and the "ABOUT" entry both come from the description of the application-name
            // enum value. mapLayers starts empty for the caller to fill.
            return new JdMapLayerSummaryItem()
            {
                title = EnumExtensions.Description(Telemetry.ApplicationName),
                metadata = new List<JdMapLayerSummaryItem.Metadata>
                {
                    new JdMapLayerSummaryItem.Metadata
                    {
                        name= "CONTACT US",
                        value= "info@company.example\r\n or \r\nwww.company.example",
                    },
                    new JdMapLayerSummaryItem.Metadata
                    {
                        name= "ABOUT",
                        value= "Created in " + EnumExtensions.Description(Telemetry.ApplicationName)
                    }
                },
                mapLayers = new List<JdMapLayerItem>(),

            };
        }

        /// <summary>
        /// Confirms before doing anything. One item names it in the prompt, and several items show
        /// the count.
        /// </summary>
        public static void DeleteUploadImages(JdApiCalls jdApiCalls, MyJdTaskData data, IEnumerable<JohnDeereInterface.LayerImageItem> layerImagesToDelete, BusyStatus busyStatus)
        {          
            if ((MessageBoxHelper.Show(layerImagesToDelete.Count() == 1 ? Translation._("Are you sure that you want to delete: {0}", layerImagesToDelete.First().Name) : Translation._("Are you sure that you want to delete {0} items", layerImagesToDelete.Count()),
                                    Translation._("Alert"), MessageBoxButton.YesNo, MessageBoxImage.None)) != MessageBoxResult.Yes)
                return;

            Task.Run(() =>
            {
                // The true flag starts a busy scope whose CancellationToken is checked below.
                using (busyStatus.Start(Translation._("Deleting layers data"), true))
                {
                    using (Telemetry.TrackFunction("JDOC delete layer", "Delete Layer", busyStatus, ("Selected layers", string.Join(",", layerImagesToDelete.Select(l => l.Name)))))
                    {
                        // Cancellation is checked before each deletion, so a deletion already sent
                        // still completes, and items deleted before the cancel stay deleted.
                        var token = busyStatus.CancellationToken;
                        try
                        {
                            foreach (JohnDeereInterface.LayerImageItem layerImage in layerImagesToDelete)
                            {
                                token.ThrowIfCancellationRequested();
                                // Each layer is deleted through the Uri of its first "self" link.
                                string uri = layerImage.Links.Where(l => l.Rel == "self")?.FirstOrDefault()?.Uri;
                                jdApiCalls.Resources.DeleteItem(uri);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancel is not reported as an error. The busy status is reset and
                            // the refresh still runs.
                            busyStatus.FinishAndResetCancelled();
                        }
                        catch (Exception ex)
                        {
                            Telemetry.TrackException(ex);
                            // This error prompt is blocking, unlike the upload errors, so the
                            // refresh in finally waits until the user closes it.
                            MessageBoxHelper.Show(Translation._("Deleting layers was not finished because of unexpected obstacle.") + Environment.NewLine + Translation._("Detail: ") + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, null);
                        }
                        finally
                        {
                            // Refreshes on the UI thread whatever the outcome, so the list matches
                            // the layers that actually remain.
                            DispatcherHelper.RunOnUI(() =>
                            {
                                FetchTasksOfSelectedField(jdApiCalls, data, busyStatus);
                            }, DispatcherPriority.Send);
                        }
                    }
                }
            });
            
        }

        /// <summary>
        /// The text is translated once when the class is first initialized, so a later language
        /// change does not update it.
        /// </summary>
        public static readonly string ERROR_MESSAGE_401 = Translation._("John Deere Operations Center denied access.") + Environment.NewLine + Translation._("If you tried to read partner data, please check you have access via John Deere Operation Center.");

        /// <summary>
        /// Called when the embedded Edge WebView2 runtime is missing. Choosing Yes opens the
        /// runtime download page in the default browser, and the user must restart afterwards.
        /// </summary>
        public static void WebView2RuntimeNotFoundException()
        {            
            if ((MessageBoxHelper.Show(Translation._("The built-in Microsoft Edge web browser requires updating to access John Deere Operations Center.") + " " +
                Translation._("Please restart SOLRORA after installing it.") + Environment.NewLine +
                Translation._("Download now?"), Translation._("Web browser error"), MessageBoxButton.YesNo, MessageBoxImage.None)) == MessageBoxResult.Yes)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Shown when the configuration folder cannot be written. Choosing Yes opens
        /// CommonDataFolder in Explorer and then shows the permission steps without blocking.
        /// </summary>
        public static void COMException(string message)
        {           
            if ((MessageBoxHelper.Show(Translation._("You don't have a permission to access Internet configuration directory.") + Environment.NewLine +
                Translation._("Do you want to open the directory to change permission?") + Environment.NewLine +
                Translation._("(please restart this program after granting permission)") + Environment.NewLine + Environment.NewLine +
                Translation._("Detail: ") + message, Translation._("Failed to open JDOC page"), MessageBoxButton.YesNo, MessageBoxImage.None)) == MessageBoxResult.Yes)
            {
                // The "/open, " argument is joined straight to the folder path, and no quotes are
                // added around it.
                System.Diagnostics.Process.Start("explorer.exe", "/open, " + GlobalProperties.CommonDataFolder);
                MessageBoxHelper.ShowNonblocking(
                    Translation._("1. Right click the folder") + $"\t" + Translation._("2. Select Properties") + Environment.NewLine +
                     Translation._("3. Select Security tab") + $"\t" + Translation._("4. Click Edit button") + Environment.NewLine +
                     Translation._("5. Select user") + $"\t\t" + Translation._("6. Allow Write permission") + Environment.NewLine +
                     Translation._("* If you can't do this, login with administrator ID and try again."),
                    Translation._("To set permission"),
                    MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        /// <summary>
        /// Only asks the question; the caller acts on the returned Yes or No.
        /// </summary>
        public static MessageBoxResult SkipJDConnectionPageMessage()
        {
            return MessageBoxHelper.Show(Translation._("You need to visit the JD Connections page to enable access to your organizations the first time.") + Environment.NewLine +
               Translation._("Click 'Yes' to connect, or 'No' to skip.") + Environment.NewLine +
               Translation._("If it keeps coming up, check 'Skip JD Connection page' or click '?' button for more information."), 
               Translation._("Alert"), MessageBoxButton.YesNo, MessageBoxImage.None);
        }

        /// <summary>
        /// Blocking help text that explains how partners grant data access. The login address is
        /// passed as a format argument so that it stays untranslated.
        /// </summary>
        public static void ShowHelpMessage()
        {
            MessageBoxHelper.Show(Translation._("If you keep having the connection alert when you log in, it may be because you have partners that haven't given SOLRORA permission to their data.") + Environment.NewLine + 
                Translation._("To fix this, both you and your partners should grant access with these steps:") + Environment.NewLine + Environment.NewLine +
                Translation._("1. Login to {0}", "https://teammanager.deere.com") + Environment.NewLine + Translation._("2. Click the Partner (You).") + Environment.NewLine + 
                Translation._("3. Select [Access Granted to Partner] and click Edit button.") + Environment.NewLine + 
                Translation._("4. Increase the Access Level for Organization Management and click the checkbox named 'Share Organization Data with Connected Software Companies'.") + Environment.NewLine + 
                Translation._("5. Click Save."),
                Translation._("Help"),  MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, null);
        }

        /// <summary>
        /// When include is true, returns whether value contains word; otherwise returns whether it
        /// does not, and case is ignored in both. A null value always gives false, so for example
        /// ContainsWord(null, "self", false) is false.
        /// </summary>
        internal static bool ContainsWord(string value, string word, bool include)
        {
            if (value == null)
                return false;
            if (include)
                return value.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
            return value.IndexOf(word, StringComparison.OrdinalIgnoreCase) == -1;
        }
    }
}
