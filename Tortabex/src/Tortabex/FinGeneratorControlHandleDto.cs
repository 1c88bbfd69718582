/*
 * Holds one serializable handle's position, height, rotation, twist, scale and endpoint flag; new
 * instances start at height 0.5 and scale 1.
 */
using System.Runtime.Serialization;

namespace Tortabex;

[DataContract]
internal sealed class FinGeneratorControlHandleDto
{
	[DataMember] public double Position { get; set; }
	[DataMember] public double Height { get; set; } = 0.5;
	[DataMember] public double Rotation { get; set; }
	[DataMember] public double Twist { get; set; }
	[DataMember] public double Scale { get; set; } = 1d;
	[DataMember] public bool IsEndpoint { get; set; }
}
