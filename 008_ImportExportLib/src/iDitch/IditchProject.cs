using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommonLib;
using CommonLib.Comms;
using CommonLib.HelperCode;
using Ionic.Crc;
using Ionic.Zip;
using Ionic.Zlib;
using JetBrains.Annotations;
using MapLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using VersionConverter = Newtonsoft.Json.Converters.VersionConverter;
using NGettext.Wpf;
using static NGettext.Wpf.Translation;

namespace iDitch
{
	public class IditchProject : INotifyPropertyChanged
	{
		#region Constants

		public const string DEFAULT_EXTENSION = ".idz";

		#endregion

		private byte[] _hash;

		[JsonIgnore]
		public byte[] Hash
		{
			get => _hash;
			set
			{
				if (Equals(Hash, value))
					return;

				_hash = value;
				NotifyPropertyChanged();
			}
		}

		private bool _genuine;

		public bool Genuine
		{
			get => _genuine;
			set
			{
				if (_genuine == value)
					return;

				_genuine = value;
				NotifyPropertyChanged();
			}
		}

		private ExtendedObservableCollection<iDitchDrain> _drains = new ExtendedObservableCollection<iDitchDrain>();

		public ExtendedObservableCollection<iDitchDrain> Drains
		{
			get => _drains;
			set
			{
				if (Equals(Drains, value))
					return;

				_drains   = value;
				IsChanged = true;
				NotifyPropertyChanged();
			}
		}

		public ExtendedObservableCollection<PointLabel> PointLabels { get; } = new ExtendedObservableCollection<PointLabel>();

		private iDitchDrain _selectedDrain;

		[JsonIgnore]
		public iDitchDrain SelectedDrain
		{
			get => _selectedDrain;
			set
			{
				if (Equals(_selectedDrain, value))
					return;

				_selectedDrain = value;
				NotifyPropertyChanged();
			}
		}

		private byte[] _mergedOverlayBitmapArray;

		public byte[] MergedOverlayBitmapArray
		{
			get => _mergedOverlayBitmapArray;
			set
			{
				if (Equals(MergedOverlayBitmapArray, value))
					return;

				_mergedOverlayBitmapArray = value;
				IsChanged                 = true;
				NotifyPropertyChanged();
			}
		}

		private string _mergedOverlayName;

		public string MergedOverlayName
		{
			get => _mergedOverlayName;
			set
			{
				if (String.Equals(_mergedOverlayName, value, StringComparison.Ordinal))
					return;

				_mergedOverlayName = value;
				IsChanged          = true;
				NotifyPropertyChanged();
			}
		}

		private Rect _mergedOverlayExtent;

		public virtual Rect MergedOverlayExtent
		{
			get => _mergedOverlayExtent;
			set
			{
				if (Rect.Equals(_mergedOverlayExtent, value))
					return;

				_mergedOverlayExtent = value;
				IsChanged            = true;
				NotifyPropertyChanged();
			}
		}

		private string _mergedOverlayUtmNS;

		public string MergedOverlayUtmNS
		{
			get => _mergedOverlayUtmNS;
			set
			{
				if (String.Equals(_mergedOverlayUtmNS, value, StringComparison.Ordinal))
					return;

				_mergedOverlayUtmNS = value;
				IsChanged           = true;
				NotifyPropertyChanged();
			}
		}

		private int _mergedOverlayUtmZone;

		public int MergedOverlayUtmZone
		{
			get => _mergedOverlayUtmZone;
			set
			{
				if (_mergedOverlayUtmZone == value)
					return;

				_mergedOverlayUtmZone = value;
				IsChanged             = true;
				NotifyPropertyChanged();
			}
		}

		private bool _isSurveying;

		public bool IsSurveying
		{
			get => _isSurveying;
			set
			{
				if (_isSurveying == value)
					return;

				_isSurveying = value;
				IsChanged    = true;
				NotifyPropertyChanged();
			}
		}

		private bool _isChanged;

		[JsonIgnore]
		public bool IsChanged
		{
			get => _isChanged;
			set
			{
				if (_isChanged == value)
					return;

				_isChanged = value;
				NotifyPropertyChanged();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private Version _version;

		public Version SavedInVersion
		{
			get => _version;
			set
			{
				if (_version == value)
					return;

				_version = value;
				NotifyPropertyChanged();
			}
		}

		private SolroraSoftwareNames _application;

		[JsonConverter(typeof(StringEnumConverter))]
		public SolroraSoftwareNames SavedInProgram
		{
			get => _application;
			set
			{
				if (_application == value)
					return;

				_application = value;
				IsChanged    = true;
				NotifyPropertyChanged();
			}
		}

		private double _xOffset;

		public double XOffset
		{
			get => _xOffset;
			set
			{
				if (_xOffset == value)
					return;

				_xOffset  = value;
				IsChanged = true;
				NotifyPropertyChanged();
				GPSManager.Config.XOffset = value;
			}
		}

		private double _yOffset;

		public double YOffset
		{
			get => _yOffset;
			set
			{
				if (_yOffset == value)
					return;

				_yOffset  = value;
				IsChanged = true;
				NotifyPropertyChanged();
				GPSManager.Config.YOffset = value;
			}
		}

		private int _utmZone = -1;

		public int UtmZone
		{
			get => _utmZone;
			set
			{
				if (_utmZone == value)
					return;

				if (value > 60 || value <= 0)
					value = -1;

				_utmZone  = value;
				IsChanged = true;
				NotifyPropertyChanged();
			}
		}

		private string _utmNS = "S";

		public string UtmNS
		{
			get => _utmNS;
			set
			{
				//https://stackoverflow.com/questions/3834472/safe-way-to-compare-two-string-objects-which-have-the-same-value-or-are-both-nu
				if (String.Equals(_utmNS, value, StringComparison.Ordinal))
					return;

				_utmNS    = value;
				IsChanged = true;
				NotifyPropertyChanged();
			}
		}

		private bool _hasShownUTMZoneErrorMessage;

		/// <summary>
		/// Tracks if we've already show the client that their data seems incorrect because they are surveying very far from other points.
		/// </summary>
		[JsonIgnore]
		public bool hasShownUTMZoneErrorMessage
		{
			get => _hasShownUTMZoneErrorMessage;
			set
			{
				if (_hasShownUTMZoneErrorMessage == value)
					return;

				_hasShownUTMZoneErrorMessage = value;
				IsChanged                    = true;
				NotifyPropertyChanged();
			}
		}

		private bool _isSampleProject;

		[JsonIgnore]
		public bool IsSampleProject
		{
			get => _isSampleProject;
			set
			{
				if (_isSampleProject == value)
					return;

				_isSampleProject = value;
				IsChanged        = true;
				NotifyPropertyChanged();
			}
		}

		/// <summary>
		/// This is just like UtmZone except that it checks in case you are extremely far away from other points and tells you.
		/// </summary>
		/// <param name="utmZone"></param>
		/// <param name="utmNS"></param>
		/// <param name="tooFarErrorText">Message is customizable because "Live" mode only needs it to say it will start a new tech track</param>
		/// <returns>False if not set due to error.</returns>
		public bool SetUtmZone(int utmZone, string utmNS, string tooFarErrorText = null)
		{
			var success = true;
			if (utmZone == -1)
				return success;
			if (UtmZone == -1)
			{
				UtmZone                 = utmZone;
				UtmNS                   = utmNS;
				GPSManager.Config.UtmZone = UtmZone;
			}
			//They are 2 or more UTM zones away from the earlier zone, that is an error.
			else if (Math.Min(Math.Abs(UtmZone - utmZone), 60 - Math.Abs(UtmZone - utmZone)) >= 2)
			{
				if (!hasShownUTMZoneErrorMessage)
				{
					tooFarErrorText ??=
						_("You are extremely far away from other data points, and this will cause odd things to happen.") + Environment.NewLine +
						_("We strongly recommend you start a new project instead.") + Environment.NewLine +
						_("(If you were surveying, you should delete the surveyed points too far from others)");

					hasShownUTMZoneErrorMessage = true;
					Task.Run(() => MessageBoxHelper.ShowNonblocking(tooFarErrorText));
				}
				success = false;
			}
			return success;
		}

		public static void resetGPSManager()
		{
			GPSManager.Config.UtmZone = -1;
			GPSManager.Config.GPSType = default;
		}

		#region Incremental Zip helpers
		private static readonly JsonConverter[] DRAINLINECONVERTERS = new[] { new XYZPointConverter(ignoreTags: true), };
		private static readonly VersionConverter JSON_VERSION_CONVERT = new VersionConverter();

		private bool _serializeDrains = true;

		///<summary>Whether the drains are written along with the project JSON.</summary>
		private bool _shouldSerializeDrains
		{
			get => _serializeDrains;
			set
			{
				if (_serializeDrains == value)
					return;

				_serializeDrains = value;
				IsChanged        = true;
				NotifyPropertyChanged();
			}
		}

		public bool ShouldSerializeDrains() => _shouldSerializeDrains;

		private const string PROJECT_PATH = "proj.json";
		private const string DRAINS_FOLDER = "Drains";
		private const string HASH_PATH = "signed";

		//Save method
		/// <summary>
		/// Zip file used to store the data
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public bool SaveAsZip(string filename)
		{
			var success = false;
			_shouldSerializeDrains = false;

			SavedInVersion = Assembly.GetExecutingAssembly().GetName().Version;
			SavedInProgram = SolroraSoftwareNames.iDITCH;

			using (var zip = File.Exists(filename) ? ZipFile.Read(filename) : new ZipFile(filename))
			{
				zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
				zip.CompressionLevel   = CompressionLevel.BestSpeed;

				//First do the project.
				//`getJsonBytesSetHash` creates a new hash to replace the old
				var updateProjectTask = Task.Run(() =>
				{
					var rawData = getJsonBytesSetHash(this);
					lock (zip)
						zip.UpdateEntry(PROJECT_PATH, rawData);
				});

				//Need a static collection for when items are changed. This is to avoid error of collection changes during enumeration.
				var drainsList = safeCopyDrainsList(out success);

				//now do the drains!
				var updatedDrainNames = new List<string>();
				Parallel.ForEach(drainsList, (drain) =>
				{
					var rawData      = getJsonBytesSetHash(drain);
					var updatedDrain = drainSubPath(drain);

					lock (zip)
					{
						//Name of this drain is now valid and should be kept.
						updatedDrainNames.Add(updatedDrain);
						//Save
						zip.UpdateEntry(updatedDrain, rawData);
					}
				});

				lock (zip)
				{
					//Remove obsolete drains! Do this before building hash to make comparison easier.
					foreach (var entry in zip.Entries.Where(e => e.FileName.StartsWith("Drains/")).ToList())
						if (!updatedDrainNames.Any(uDrain => uDrain == entry.FileName))
							zip.RemoveEntry(entry);
				}

				//Ensure project was updated
				updateProjectTask.Wait();
				var rawSignatureData = getCombinedHash(Hash, drainsList);

				//Now update the signature!
				zip.UpdateEntry(HASH_PATH, rawSignatureData);

				//Make sure directory exists!
				if (Path.GetDirectoryName(filename) != "")
					Directory.CreateDirectory(Path.GetDirectoryName(filename));

				//Save the data stored in the zip file.
				zip.Save(filename);
			}
			return success;
		}

		private List<iDitchDrain> safeCopyDrainsList(out bool success)
		{
			var drainsList = new List<iDitchDrain>(Drains.Count);
			try
			{
				//Sometimes a for loop is the best option :)
				for (int i = 0; i < Drains.Count; i++)
					drainsList.Add(Drains[i]);
				success = true;
			}
			catch
			{
				success = false;
			}

			return drainsList;
		}

		/// <summary>
		/// Returns the combined hash of the project hash and the hash of each drain, ordered by drain ID.
		/// Good for storing on a server
		/// </summary>
		/// <returns></returns>
		public byte[] GetCombinedHash() => getCombinedHash(Hash, Drains);

		private static byte[] getCombinedHash(byte[] projectHash, IList<iDitchDrain> drainsList)
		{
			List<byte> combinedHash = new List<byte>();
			combinedHash.AddAll(Encoding.UTF8.GetBytes("SOLRORA"));
			combinedHash.AddAll(projectHash);

			//We need the ordering to be consistent each time so we sort.
			foreach (var drain in drainsList.OrderBy(d => d.ID))
			{
				combinedHash.AddAll(drain.Hash);
			}
			var rawData = combinedHash.ToArray();
			var combinedEntriesHash = CryptoHelpers.Hash(rawData);
			return combinedEntriesHash;
		}

		//Refreshes the hash based on the content it will create.
		private static byte[] getJsonBytesSetHash(iDitchDrain drain)
		{
			var serialized = JsonConvert.SerializeObject(drain, Formatting.Indented, DRAINLINECONVERTERS);
			var utfEncoded = Encoding.UTF8.GetBytes(serialized);
			drain.Hash = CryptoHelpers.Hash(utfEncoded);
			return utfEncoded;
		}

		//Refreshes the hash based on the content it will create.
		private static byte[] getJsonBytesSetHash(IditchProject project)
		{
			var serialized = JsonConvert.SerializeObject(project, Formatting.Indented, JSON_VERSION_CONVERT);
			var utfEncoded = Encoding.UTF8.GetBytes(serialized);
			project.Hash = CryptoHelpers.Hash(utfEncoded);
			return utfEncoded;
		}

		private string drainSubPath(iDitchDrain drain) => FormattableString.Invariant($"{DRAINS_FOLDER}/{drain.ID}.json");

		/// <summary>
		/// Save a project while only updating things as needed.
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="drain"></param>
		/// <returns></returns>
		[Obsolete("There's a failing unit test that should be investigated before using this method.")]
		public bool SaveDrainIncremental(string filename, iDitchDrain drain)
		{
			//Need a static collection for when items are changed. This is to avoid error of collection changes during enumeration,
			//Also using it for consistent signature
			var drainsList = safeCopyDrainsList(out bool success);
			if (!drainsList.Contains(drain))
			{
				success = false;
				return success;
			}

			using (var zip = File.Exists(filename) ? ZipFile.Read(filename) : new ZipFile(filename))
			{
				zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
				zip.CompressionLevel = CompressionLevel.BestSpeed;

				if (IsChanged)
				{
					var projectData = getJsonBytesSetHash(this);
					zip.UpdateEntry(PROJECT_PATH, projectData);
				}

				//Drain is always written.
				var drainData = getJsonBytesSetHash(drain);
				zip.UpdateEntry(drainSubPath(drain), drainData);

				//Now update the signature!
				var signatureData = getCombinedHash(Hash, drainsList);
				zip.UpdateEntry(HASH_PATH, signatureData);

				//Save changes.
				zip.Save(filename);
			}

			return success;
		}

		//Load Method
		/// <summary>
		/// Attempts to load the zip file.
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="signature"></param>
		/// <returns></returns>
		public static IditchProject TryLoadZip(string filename, out byte[] signature)
		{
			signature = null;
			if (filename != null && File.Exists(filename))
			{
				try
				{
					IditchProject project;
					using (var zip = ZipFile.Read(filename))
					{
						zip.UseZip64WhenSaving = Zip64Option.Always;

						var projectEntry = zip[PROJECT_PATH];
						CrcCalculatorStream projectUncompressor = projectEntry.OpenReader();
						using (var projectReader = new StreamReader(projectUncompressor, Encoding.UTF8))
						{
							var projectSerialization = projectReader.ReadToEnd();
							project = JsonConvert.DeserializeObject<IditchProject>(projectSerialization, JSON_VERSION_CONVERT);
							project.Hash = CryptoHelpers.Hash(Encoding.UTF8.GetBytes(projectSerialization));
						}

						var drainEntries = zip.Entries.Where(e => e.FileName.StartsWith(DRAINS_FOLDER));
						foreach (var entry in drainEntries)
						{
							CrcCalculatorStream drainUncompressor = entry.OpenReader();
							using (var drainReader = new StreamReader(drainUncompressor, Encoding.UTF8))
							{
								var drainSerialization = drainReader.ReadToEnd();
								var drain = JsonConvert.DeserializeObject<iDitchDrain>(drainSerialization, DRAINLINECONVERTERS);
								drain.Hash = CryptoHelpers.Hash(Encoding.UTF8.GetBytes(drainSerialization));

								//Disallow 0 ID on drains
								if (drain.ID == default)
									drain.ID = Guid.NewGuid();

								project.Drains.Add(drain);
							}
						}

						var signatureEntry = zip[HASH_PATH];
						if (signatureEntry != null)
						{
							CrcCalculatorStream signatureUncompressor = null;
							try
							{
								signatureUncompressor = signatureEntry.OpenReader();
								List<byte> byteList = new List<byte>();
								var i = signatureUncompressor.ReadByte();
								while (i >= 0)
								{
									byteList.Add((byte)i);
									i = signatureUncompressor.ReadByte();
								}

								signature = byteList.ToArray();
							}
							finally
							{
								signatureUncompressor?.Close();
							}
						}

					}

					//Light setting stuff.
					project.SelectedDrain = project.Drains.LastOrDefault();
					return project;
				}
				catch (Exception e)
				{
					Telemetry.TrackException(e);
				}
			}

			return null;
		}
		#endregion

		#region Save/Load Json
		//Save Method

		/// <summary>
		/// Saves the project as a file that can be openened and view in a text editor.
		/// </summary>
		/// <param name="filename"></param>
		[Obsolete("This was an experiment but we are using the saveAsZIP instead. Left as it was cool and I spent time on it! :S")]
		public void SaveAsJson(string filename)
		{
			//Save drains instead too
			_shouldSerializeDrains = true;

			//update version data
			SavedInVersion = Assembly.GetExecutingAssembly().GetName().Version;
			SavedInProgram = SolroraSoftwareNames.iDITCH;

			string backupFile = filename + ".backup";

			if (File.Exists(filename))
			{
				File.Delete(backupFile);
				File.Move(filename, backupFile);
			}

			File.WriteAllText(filename, JsonConvert.SerializeObject(this, Formatting.Indented));

			if (File.Exists(filename))
				File.Delete(backupFile);
			else
				throw new InvalidOperationException("Failed to create file.");
		}

		//Load Method
		/// <summary>
		/// Attempts to load the file.
		/// </summary>
		/// <param name="filename"></param>
		/// <returns></returns>
		public static async Task<IditchProject> TryLoadJsonAsync(string filename)
		{
			if (filename != null && File.Exists(filename))
			{
				var project = JsonConvert.DeserializeObject<IditchProject>(await FileHelpers.ReadAllTextAsync(filename));
				project.SelectedDrain = project.Drains.LastOrDefault();
				return project;
			}

			return null;
		}
		#endregion

		public static IditchProject GenerateNewProject()
		{
			return new IditchProject
			{
				Genuine = true,
			};
		}

		[NotifyPropertyChangedInvocator]
		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			NotifyPropertyChanged(new PropertyChangedEventArgs(propertyName));
		}

		[NotifyPropertyChangedInvocator]
		protected void NotifyPropertyChanged(PropertyChangedEventArgs eventArgs)
		{
			PropertyChanged?.Invoke(this, eventArgs);
		}

		/// <summary>
		/// Figures out the extent of the drains.
		/// </summary>
		/// <returns></returns>
		public Rect? AllPointsExtent()
		{
			var points              = Drains.Where(d => d != null).SelectMany(d => d.RealPoints)
			                            .Concat(PointLabels.Select(p => p.Position));
			IEnumerable<XYZPoint> xyzPoints = points as XYZPoint[] ?? points.ToArray();
			if (xyzPoints.Any())
				return xyzPoints.GetExtent2D();

			return null;
		}

		/// <summary>
		/// Used for Telemetry to know where the user worked (approximately)
		/// </summary>
		/// <param name="force"></param>
		public void trySetTelemetryLocation(bool force = false)
		{
			try
			{
				//Set new location
				if (force || !Telemetry.HasSetLocation())
				{
					var location = AllPointsExtent();
					if (location != null && CoordsConvert.IsUtmZone(UtmZone))
						Telemetry.SetLocation(CoordsConvert.ConvertUtmToLl(location.Value.GetCenter(), UtmZone, UtmNS));
				}
			}
			catch (Exception error)
			{
				Telemetry.TrackException(error);
			}
		}
	}

	public class XYZPointConverter : JsonConverter
	{
		public bool   IgnoreTags;
		public double MaxPrecision = 1E-4;

		public XYZPointConverter()
		{
		}

		public XYZPointConverter(bool ignoreTags) : this()
		{
			IgnoreTags = ignoreTags;
		}

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(XYZPoint) || objectType == typeof(XYZPoint<double>);
		}

		public override bool CanRead => true;
		public override bool CanWrite => true;

		public override void WriteJson(JsonWriter writer, object obj, JsonSerializer serializer)
		{
			if (obj is XYZPoint xyz)
			{
				//Round to avoid floating point issues (1.0000000000000002 — numbers did not match on import)
				var text = FormattableString.Invariant($"{xyz.X.RoundToNearest(MaxPrecision)},{xyz.Y.RoundToNearest(MaxPrecision)},{xyz.Z.RoundToNearest(MaxPrecision)}");
				if (!IgnoreTags && xyz.Tag != default)
				{
					var tagWriter = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
					serializer.Serialize(tagWriter, xyz.Tag);
					text += "," + tagWriter;
				}
				writer.WriteValue(text);
			}
			else
			{
				throw new InvalidDataException();
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.Value is string s)
			{
				if (objectType == typeof(XYZPoint) || objectType == typeof(XYZPoint<double>))
				{
					var bits = s.Split(',');
					var x    = Convert.ToDouble(bits[0], System.Globalization.CultureInfo.InvariantCulture);
					var y    = Convert.ToDouble(bits[1], System.Globalization.CultureInfo.InvariantCulture);
					var z    = Convert.ToDouble(bits[2], System.Globalization.CultureInfo.InvariantCulture);

					return new XYZPoint(x, y, z);
				}
			}

			throw new InvalidDataException();
		}
	}
}
