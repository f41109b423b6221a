/*
 * Common shape of extracted nodes: a version Guid, a domain object, an optional object id and a
 * nullable cropped flag.
 */
using Zalsavex.Plugin.Core.Models.Domain;
using System;

namespace Zalsavex.Plugin.Revit.Extracting.Model;

public interface IDataNode
{
  Guid VersionGuid { get; }
  DomainObject DomainObject { get; }
  Guid? ZalsavexObjectId { get; }
  bool? IsCropped { get; }
}
