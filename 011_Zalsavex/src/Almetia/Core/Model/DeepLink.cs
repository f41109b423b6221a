/*
 * Stores arbitrary JSON data for a project under a deep-link id, along with who created it and
 * when.
 */
using System;
using System.Text.Json;

namespace Almetia.Core.Model
{
	public sealed class DeepLink
	{
		public long ProjectId { get; set; }
		public Guid DeepLinkId { get; set; }
		public JsonDocument Data { get; set; }
		public string CreatedBy { get; set; }
		public DateTime? CreatedAt { get; set; }
	}
}
