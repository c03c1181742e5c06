// Stand-in for the John Deere display-file SDK (not served): the values of the data dictionary a
// display file holds: numbers with a representation and a unit, and members of defined types.
using System;
using JohnDeere.EIC.Models.Representations;
using JohnDeere.UnitSystem;
using Newtonsoft.Json;

namespace JohnDeere.EIC.Models.Representations
{
    /// <summary>One member of a defined type, e.g. a signal type, by name and domain tag.</summary>
    public class EnumerationMember
    {
        public EnumerationMember(string name, int domainTag)
        {
            Name = name;
            DomainTag = domainTag;
        }

        public string Name { get; }

        public int DomainTag { get; }
    }
}

namespace JohnDeere.RepresentationSystem
{
    /// <summary>What a value stands for in the data dictionary.</summary>
    public class Representation
    {
        public Representation(string domainID, string name = null, string domainIDShort = null)
        {
            DomainID = domainID;
            Name = name;
            DomainIDShort = domainIDShort;
        }

        public string DomainID { get; }

        public string Name { get; }

        public string DomainIDShort { get; }
    }

    /// <summary>A number with its representation and the unit it was given in.</summary>
    public class VariableNumber
    {
        public VariableNumber(Representation representation, UnitOfMeasure sourceUnitOfMeasure, double sourceValue)
        {
            Representation = representation;
            SourceUnitOfMeasure = sourceUnitOfMeasure;
            SourceValue = sourceValue;
        }

        public Representation Representation { get; }

        public UnitOfMeasure SourceUnitOfMeasure { get; }

        public double SourceValue { get; }

        /// <summary>The value in the unit a display shows; the stand-in keeps the source unit.</summary>
        [JsonIgnore]
        public double TargetValue => SourceValue;

        [JsonIgnore]
        public string SourceUnitLabel => SourceUnitOfMeasure?.Label;

        /// <summary>The value converted to the given unit of the same kind.</summary>
        public double GetValue(UnitOfMeasure unit)
        {
            if (unit == null || SourceUnitOfMeasure == null || unit.Label == SourceUnitOfMeasure.Label)
                return SourceValue;
            if (unit.Kind != SourceUnitOfMeasure.Kind)
                throw new InvalidOperationException("Can't convert " + SourceUnitOfMeasure.Label + " to " + unit.Label);
            return SourceValue * SourceUnitOfMeasure.ToBase / unit.ToBase;
        }
    }

    /// <summary>A value of a defined type: the type's representation and the chosen member.</summary>
    public class DefinedTypeValue
    {
        public DefinedTypeValue(Representation representation, EnumerationMember enumerationMember)
        {
            Representation = representation;
            EnumerationMember = enumerationMember;
        }

        public Representation Representation { get; }

        public EnumerationMember EnumerationMember { get; }

        public override string ToString() => EnumerationMember?.Name ?? string.Empty;
    }
}
