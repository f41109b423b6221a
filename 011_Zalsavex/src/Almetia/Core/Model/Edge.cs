using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Almetia.Core.Model.External;
using Almetia.UserManagement.Common.Model;
using Murmur;


namespace Almetia.Core.Model
{
	/// <summary>
	/// A typed link that goes out of OutObjectId and into InObjectId. Members that do not apply to
	/// edges throw NotSupportedException on both get and set.
	/// </summary>
	public class Edge : IReference, IKnownAlmetiaObject
	{
		public Guid ObjectId { get; set; }
		public Guid InObjectId { get; set; }
		public Guid OutObjectId { get; set; }
		public EdgeType EdgeType { get; set; }
		public JsonDocument PropertyBlob { get; set; }
		public Dictionary<string, string> Properties { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public double[] TransformationMatrix { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public ObjectState? State { get; set; }
		public User CreatedByUser { get; set; }
		public User ModifiedByUser { get; set; }
		public DateTime? CreatedTimestamp { get; set; }
		public DateTime? ModifiedTimestamp { get; set; }
		public ExternalProperties ExternalProperties { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public SourceProperties SourceProperties { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

		public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
			// The edge's own id and both endpoint ids are remapped, so a copied edge points at
			// the copied endpoints.
			var result = (Edge)MemberwiseClone();
			result.ObjectId = mapper.MapId(ObjectId);
			result.InObjectId = mapper.MapId(InObjectId);
			result.OutObjectId = mapper.MapId(OutObjectId);
			return result;
		}

		public override bool Equals(object obj)
		{
			return this.AlmetiaObjectEquals(obj);
		}

		public override int GetHashCode()
		{
			return this.AlmetiaObjectGetHashCode();
		}
	}

	/// <summary>
	/// Hashing algorithm to generate the Guid for edges
	/// </summary>
	public static class EdgeIdGenerator
	{
		/// <summary>
		/// Since edges does not have user provided id, we generate the Guid for edges using murmur128 hash
		/// </summary>
		/// <param name="inId">Guid of the target</param>
		/// <param name="outId">Guid of the source</param>
		/// <param name="edgeType">Type of the edge being generated</param>
		public static Guid GenerateEdgeId(Guid inId, Guid outId, int edgeType) => GenerateEdgeIdImpl(inId, outId, edgeType);

		public static Guid GenerateEdgeId(Guid objectId, int edgeType) => GenerateEdgeIdImpl(objectId, null, edgeType);

		public static Guid GenerateEdgeId(Guid inId, Guid outId, EdgeType edgeType) => GenerateEdgeIdImpl(inId, outId, (int)edgeType);

		public static Guid GenerateEdgeId(Guid objectId, EdgeType edgeType) => GenerateEdgeIdImpl(objectId, null, (int)edgeType);

		/// <summary>
		/// The id is deterministic: the same endpoints and type always give the same Guid. The
		/// input is 16 bytes for inId, then 16 for outId if present, then 4 for the type, which
		/// makes 36 or 20 bytes.
		/// </summary>
		static Guid GenerateEdgeIdImpl(Guid inId, Guid? outId, int edgeType)
		{
			// Data is hashed on the way through and written to Stream.Null, so only the hash is
			// kept.
			using var algo = new MurmurOutputStream(Stream.Null, 0, true, AlgorithmType.Murmur128);
			algo.Write(inId.ToByteArray(), 0, 16);
			// The one-id overloads skip outId entirely, so their input differs from passing any
			// real Guid as outId.
			if (outId != null)
			{
				algo.Write(outId.Value.ToByteArray(), 0, 16);
			}
			// BitConverter uses machine byte order, so generated ids are only consistent across
			// machines with the same endianness.
			algo.Write(BitConverter.GetBytes(edgeType), 0, 4);
			// A 128-bit hash gives exactly the 16 bytes the Guid constructor needs.
			return new Guid(algo.Hash);
		}
	}
}
