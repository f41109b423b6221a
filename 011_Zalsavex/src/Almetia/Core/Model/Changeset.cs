/*
 * Describes one recorded change to a project's state: its place in the history through a serial
 * number and parent id, who made it and when, and the changed objects paired with their kind of
 * change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Almetia.UserManagement.Common.Model;

namespace Almetia.Core.Model
{
	/// <summary>
	/// Comparable to a commit in Git.
	/// It signifies a change of the active state of a document.
	/// </summary>
	public sealed class Changeset
	{
		public long ProjectId { get; set; }
		public Guid? BoardId { get; set; }
		public Guid ChangesetId { get; set; }
		public Guid? ParentChangesetId { get; set; }
		public long ChangesetSerial { get; set; }
		public ICollection<Change> Changes { get; set; }
		public string ChangeByUser { get; set; }
		public User ChangeUser { get; set; }
		/// <summary>
		/// Falls back to the raw ChangeByUser string when ChangeUser or its DisplayName is null.
		/// </summary>
		public string DisplayChangesetUser => ChangeUser?.DisplayName ?? ChangeByUser;
		public DateTime Timestamp { get; set; }
		public HashSet<AlmetiaObjectType> ObjectTypes { get; set; }
		public ChangesetProperties Properties { get; set; }
		/// <summary>
		/// Get-only and created with each instance, so callers fill the dictionary and never
		/// replace it.
		/// </summary>
		public IDictionary<Guid, IReadOnlyList<Guid>> ClaimedUsageByObject { get; } = new Dictionary<Guid, IReadOnlyList<Guid>>();

		/// <summary>
		/// A single instance created once. Its Timestamp is the UTC time of that creation, not of
		/// each read. BoardId, ParentChangesetId and ObjectTypes stay null.
		/// </summary>
		public static Changeset Empty { get; } = new Changeset
		{
			ProjectId = 0,
			ChangesetId = Guid.Empty,
			Changes = Array.Empty<Change>(),
			ChangeByUser = string.Empty,
			ChangeUser = null,
			Timestamp = DateTime.UtcNow,
			Properties = new ChangesetProperties()
		};
	}

	public sealed class Change
	{
		public IAlmetiaObject AlmetiaObject { get; set; }
		public ChangeType ChangeType { get; set; }
	}

	public sealed class ChangesetProperties
	{
		public string Name { get; set; }
		public List<string> Labels { get; set; }
	}
}
