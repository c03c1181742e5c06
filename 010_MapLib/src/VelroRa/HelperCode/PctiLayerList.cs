/*
 * Builds one selectable preview entry for each layer in a PCTi file. Each entry gets the
 * document's grower, farm, field and compression method, plus the layer's own season and name.
 * Failures are shown in a message box and sent to telemetry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using CommonLib.HelperCode;
using CommonLib.Models;
using MapLib;

namespace VelroRa.HelperCode
{
	public class PctiLayerList
	{
		public static List<ILayerPreviewInfo> GetAllLayers(string filename)
		{
			List<ILayerPreviewInfo> list = new List<ILayerPreviewInfo>();
			try
			{
				FileComponents.PctiDocumentPreview documentPreview = PctiRead.ReadPctiDocumentPreview(filename);
				if (documentPreview.NumberOfLayers <= 0)
				{
					return list;
				}
				// num counts layers in document order from zero and becomes each entry's
				// LayerIndex.
				int num = 0;
				foreach (FileComponents.PctiLayerPreview layer in documentPreview.Layers)
				{
					PctiLayerPreviewInfo item = new PctiLayerPreviewInfo
					{
						GrowerName = documentPreview.Grower,
						FarmName = documentPreview.Farm,
						FieldName = documentPreview.Field,
						SeasonName = layer.Season,
						LayerName = layer.LayerName,
						LayerIndex = num,
						Filename = filename,
						CompressionMethod = documentPreview.CompressionMethod,
						IsSelected = false
					};
					list.Add(item);
					num++;
				}
			}
			catch (IOException ex)
			{
				// After an IOException the method falls through and returns whatever entries were
				// added so far, possibly none. Any other exception returns null, so callers must
				// handle both outcomes.
				MessageBox.Show("Failed to open layer : " + ex.Message);
				CommonLib.Telemetry.TrackException(ex);
			}
			catch (Exception ex2)
			{
				MessageBox.Show("Failed to load layer : " + ex2.Message);
				CommonLib.Telemetry.TrackException(ex2, false);
				return null;
			}
			return list;
		}
	}
}
