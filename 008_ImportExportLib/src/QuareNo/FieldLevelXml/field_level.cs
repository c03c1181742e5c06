/*
 * Describes the root element of a field-level XML document for System.Xml.Serialization. The
 * serializer maps each public property (origin, survey, designs and revision) to a child element
 * of the same name, and the properties only store and return their backing fields.
 */
using System;
using System.Xml.Serialization;

namespace ImportExportLib.QuareNo.FieldLevelXml
{
    [Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class field_level
    {
        public const int ACC_HORIZONTAL = 3;
        public const int ACC_VERTICAL = 4;
        public const int ACC_SLOPE = 4;
		
		private field_levelOrigin _originField;
		
		private field_levelSurvey _surveyField;
		
		private field_levelAutoslope_design[] _designsField;
		
		private field_levelRevision _revisionField;

		public field_levelOrigin origin
		{
			get
			{
				return this._originField;
			}
			set
			{
				this._originField = value;
			}
		}
		
		public field_levelSurvey survey
		{
			get
			{
				return this._surveyField;
			}
			set
			{
				this._surveyField = value;
			}
		}
		
		/// <summary>
		/// Items of the designs array are written as autoslope_design child elements, and the
		/// attribute bars any item from being written as a nil element.
		/// </summary>
		[System.Xml.Serialization.XmlArrayItemAttribute("autoslope_design", IsNullable=false)]
		public field_levelAutoslope_design[] designs
		{
			get
			{
				return this._designsField;
			}
			set
			{
				this._designsField = value;
			}
		}
		
		public field_levelRevision revision
		{
			get
			{
				return this._revisionField;
			}
			set
			{
				this._revisionField = value;
			}
		}
	}
}
