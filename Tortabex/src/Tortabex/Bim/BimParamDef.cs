using System;
using Autodesk.Revit.DB;
using AiPost = DalvaLia.Revit.Post;

namespace Tortabex.Bim
{
    // Pure data describing a parameter definition. Kind drives the spec and
    // the storage type: Material→ElementId, Text→String, Integer→Integer,
    // Number/Length/Area/Volume/Angle→Double.
    internal enum BimParamKind { Text, Material, Integer, Number, Length, Area, Volume, Angle }

    internal sealed class BimParamDef
    {
        public BimParamDef(string name, string guid, BimParamKind kind, string group, string meaning)
        {
            Name = name;
            // The definitions name their parameter by a stable identifier such as "Pixy_Tool"
            // rather than a GUID; that identifier's MD5 hash is used as the GUID, so it is the same
            // in every session and document.
            Guid = Guid.TryParse(guid, out var parsed) ? parsed
                : new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(guid)));
            Kind = kind;
            Group = group;
            Meaning = meaning;
        }

        public string Name { get; }
        public Guid Guid { get; }
        public BimParamKind Kind { get; }
        public string Group { get; }
        public string Meaning { get; }

        // The ForgeTypeId the project parameter carries.
        public ForgeTypeId Spec
        {
            get
            {
                // Text and any kind without a case fall to the text spec, so a new kind must be
                // added here and in Storage together.
                switch (Kind)
                {
                    case BimParamKind.Material: return SpecTypeId.Reference.Material;
                    case BimParamKind.Integer:  return SpecTypeId.Int.Integer;
                    case BimParamKind.Number:   return SpecTypeId.Number;
                    case BimParamKind.Length:   return SpecTypeId.Length;
                    case BimParamKind.Area:     return SpecTypeId.Area;
                    case BimParamKind.Volume:   return SpecTypeId.Volume;
                    case BimParamKind.Angle:    return SpecTypeId.Angle;
                    default:                    return SpecTypeId.String.Text;
                }
            }
        }

        /// <summary>
        /// Must stay consistent with Spec: a material reference stores an ElementId, and length,
        /// area, volume, angle and number all store doubles.
        /// </summary>
        public StorageType Storage
        {
            get
            {
                switch (Kind)
                {
                    case BimParamKind.Text:    return StorageType.String;
                    case BimParamKind.Integer: return StorageType.Integer;
                    case BimParamKind.Material: return StorageType.ElementId;
                    default:                   return StorageType.Double;
                }
            }
        }

        public ForgeTypeId GroupTypeIdValue
        {
            get
            {
                // Group is compared as a string against the AiPost constants; an unknown or null
                // group lands in Identity Data rather than failing.
                switch (Group)
                {
                    case AiPost.ParamGroup.Materials: return GroupTypeId.Materials;
                    case AiPost.ParamGroup.Geometry:  return GroupTypeId.Geometry;
                    case AiPost.ParamGroup.Ifc:       return GroupTypeId.Ifc;
                    default:                          return GroupTypeId.IdentityData;
                }
            }
        }
    }
}
