/*
 * Holds the containment order value and describes an input object by id, type, data and metadata.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Almetia.Core.Model
{
	public sealed class ContainedProperties
	{
		public double? Order { get; set; }
	}

	public sealed class GeneratingInputObject
	{
		public Guid InputObjectId { get; set; }
		public AlmetiaObjectType InputObjectType { get; set; }
		public Dictionary<string, object> Data { get; set; }
		public JsonDocument Metadata { get; set; }
	}
}
