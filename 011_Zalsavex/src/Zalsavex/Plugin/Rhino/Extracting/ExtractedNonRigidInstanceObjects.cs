/*
 * Record grouping a list of extracted objects under one id and hash.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Rhino.Extracting;

namespace Zalsavex.Plugin.Rhino.Extracting;

public record ExtractedNonRigidInstanceObjects(
    Guid Id,
    uint Hash,
    List<ExtractedObject> Objects) : IExtractedObject;
