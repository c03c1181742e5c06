/*
 * Describes one layer of a PCTi file for display and selection: the file it comes from, its
 * position, its grower, farm, field and season names, and the compression method needed to read
 * it. Layer name, display name, season, selection and compression method are set through the base
 * setValue with their property names so that bound views are notified. The other properties are
 * plain auto-properties and raise no notifications.
 */
using CommonLib.HelperCode;
using MapLib;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace VelroRa.HelperCode
{
	[Serializable()]
	public class PctiLayerPreviewInfo : NotifyPropertyChanged, ILayerPreviewInfo, INotifyPropertyChanged
	{
		private string _layerName = string.Empty;

		private string _layerDisplayName = string.Empty;

		private string _seasonName;

		private bool _isSelected;

		private VelroRa.HelperCode.FileComponents.PctiCompressionMethods _compressionMethod;

		public PctiLayerPreviewInfo()
		{
		}

		public PctiLayerPreviewInfo(int layerIndex, string layerName, string filename, string growerName, string farmName, string fieldName, string seasonName, VelroRa.HelperCode.FileComponents.PctiCompressionMethods compressionMethod)
		{
			LayerIndex = layerIndex;
			LayerName = layerName;
			Filename = filename;
			GrowerName = growerName;
			FarmName = farmName;
			FieldName = fieldName;
			SeasonName = seasonName;
			CompressionMethod = compressionMethod;
		}

		public string GrowerName { get; set; }

		public string FarmName { get; set; }

		public string LayerName
		{
			get
			{
				return _layerName;
			}
			set
			{
				setValue(ref _layerName, value, "LayerName");
			}
		}

		public string LayerDisplayName
		{
			get
			{
				// While the display name is still empty, reading it copies LayerName in through
				// the setter. That raises a change notification from inside the getter.
				if (_layerDisplayName == string.Empty)
				{
					LayerDisplayName = LayerName;
				}
				return _layerDisplayName;
			}
			set
			{
				setValue(ref _layerDisplayName, value, "LayerDisplayName");
			}
		}

		public string FieldName { get; set; }

		public string SeasonName
		{
			get
			{
				return _seasonName;
			}
			set
			{
				setValue(ref _seasonName, value, "SeasonName");
			}
		}

		public string Filename { get; set; }

		/// <summary>
		/// Only the file-name part of Filename, without its folder; Path.GetFileName returns null
		/// when Filename is null.
		/// </summary>
		public string FilenameShort => Path.GetFileName(Filename);

		public int LayerIndex { get; set; }

		public double PixelSize { get; set; }

		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				setValue(ref _isSelected, value, "IsSelected");
			}
		}

		public VelroRa.HelperCode.FileComponents.PctiCompressionMethods CompressionMethod
		{
			get
			{
				return _compressionMethod;
			}
			set
			{
				setValue(ref _compressionMethod, value, "CompressionMethod");
			}
		}
	}
}
