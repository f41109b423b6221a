/*
 * Stores an opaque metadata byte array in a Revit document through extensible storage. GetSchema
 * finds or builds one vendor-restricted schema with a single byte-array field. Write, TryRead and
 * Remove all act on the first DataStorage element in the document. Write creates that element
 * inside a transaction when none exists. TryRead reports false instead of throwing when the
 * storage, entity or field is missing, and Remove requires the storage to exist.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Transactions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Schemas;

internal class ZalsavexMetadataSchema
{
	private const string SchemaName = "ZalsavexMetadata";
	private const string SchemaDocumentation = "Zalsavex Metadata";
	/// <summary>
	/// Schema.Lookup searches by this GUID, so changing it makes metadata already stored in
	/// documents unreachable.
	/// </summary>
	private const string SchemaGuidStr = "396156EE-0D5F-4EFB-BD3B-8B9DE8727473";

	private readonly Guid SchemaGuid = Guid.Parse(SchemaGuidStr);

	private readonly RevitTransactionsService transactionsService;
	private readonly ILogger<ZalsavexMetadataSchema> logger;

	public ZalsavexMetadataSchema(RevitTransactionsService transactionsService, ILogger<ZalsavexMetadataSchema> logger)
	{
		this.transactionsService = transactionsService;
		this.logger = logger;
	}

	public Schema GetSchema()
	{
		// A schema Revit already knows under this GUID is reused rather than built a second time.
		var schema = Schema.Lookup(SchemaGuid);
		if (schema != null)
		{
			return schema;
		}

		var builder = new SchemaBuilder(SchemaGuid);
		builder.SetSchemaName(SchemaName);
		builder.SetDocumentation(SchemaDocumentation);
		builder.SetVendorId("Zalsavex");
		builder.SetReadAccessLevel(AccessLevel.Vendor);
		builder.SetWriteAccessLevel(AccessLevel.Vendor);
		// The single field shares the schema name and holds the bytes as a list of byte.
		builder.AddArrayField(SchemaName, typeof(byte));
		return builder.Finish();
	}

	public void Write(Document document, byte[] metadataBytes)
	{
		document.ThrowIfNull(nameof(document));
		metadataBytes.ThrowIfNull(nameof(metadataBytes));

		var schema = GetSchema();
		var collector = new FilteredElementCollector(document);
		// Only the first DataStorage element found is used; any others are not examined.
		var dataStorage = collector
			.OfClass(typeof(DataStorage))
			.FirstElement();
		// Creating the storage element and setting the entity both happen inside one transaction,
		// since document changes need one; if it fails to start, nothing is written.
		transactionsService.ExecuteInTransaction(() =>
		{
			if (dataStorage == null)
			{
				dataStorage = DataStorage.Create(document);
			}

			var entity = new Entity(schema);
			var field = schema.GetField(SchemaName);
			entity.Set<IList<byte>>(field, metadataBytes.ToList());
			// Setting the entity replaces any earlier value for this schema on that element.
			dataStorage.SetEntity(entity);
		}, document, "(Zalsavex) Write Metadata");
	}

	public bool TryRead(Document document, out byte[] metadataBytes)
	{
		metadataBytes = [];
		var schema = GetSchema();
		var collector = new FilteredElementCollector(document);
		var dataStorage = collector
			.OfClass(typeof(DataStorage))
			.FirstElement();
		if (dataStorage == null)
		{
			return false;
		}

		Entity entity;
		try
		{
			entity = dataStorage.GetEntity(schema);
		}
		catch (Autodesk.Revit.Exceptions.ArgumentException)
		{
			return false;
		}

		// An entity with an empty schema GUID is treated as absent.
		if (entity == null || entity.SchemaGUID == Guid.Empty)
		{
			return false;
		}

		try
		{
			metadataBytes = [.. entity.Get<IList<byte>>(schema.GetField(SchemaName))];
		}
		catch (Autodesk.Revit.Exceptions.ArgumentException)
		{
			return false;
		}

		return true;
	}

	public bool Remove(Document document)
	{
		var schema = GetSchema();
		if (schema == null)
		{
			return false;
		}

		var collector = new FilteredElementCollector(document);
		var dataStorage = collector
			.OfClass(typeof(DataStorage))
			.FirstElement() ?? throw new InvalidOperationException("Data storage not found");
		var removed = transactionsService.ExecuteInTransaction(() => dataStorage.DeleteEntity(schema), document, "(Zalsavex) Clear Metadata");
		logger.LogInformation("Metadata was {Removed}removed.", removed ? string.Empty : "not ");
		return removed;
	}
}
