/*
 * Plain settable holder for a version-check reply: an error, the list of versions, per-product
 * version strings and a result code.
 */
using System;
using UnlockLib;

namespace UnlockLib.HelperCode
{
	public enum VersionResponseEnum
	{
		OtherPCClaimed = 0x8,
		Revoked = 0x20,
		Cancelled = 0x80,
		NotFound = 0x200
	}

	public class VersionResponse
	{
		public string Error { get; set; }

		public string[] AllVersions { get; set; }

		public string Version { get; set; }
		public string Version2 { get; set; }

		public string VellezoPlus { get; set; }
		public string Vellezo2 { get; set; }
		public string Ditch2 { get; set; }
		public string Plane2 { get; set; }
		public string Survey2 { get; set; }
		public string Apply2 { get; set; }
		public string Levee2 { get; set; }
		public string Classic2 { get; set; }

		public string VellezoDesktop { get; set; }
		public string DesignPlus { get; set; }

		/// <summary>
		/// Defaults to 0, which no VersionResponseEnum member uses, so an unset code matches no
		/// named value.
		/// </summary>
		public VersionResponseEnum ResponseCode { get; set; }
	}
}
