/*
 * Stores one opaque byte array in the Revit document through extensible storage. GetSchema finds
 * the schema by its fixed GUID or builds it with one byte-array field. Write and TryRead both use
 * the first DataStorage element in the document. Write and Remove change the document only inside
 * a transaction from RevitTransactionsService; TryRead reports every failure as false with an
 * empty array.
 */
using Microsoft.Extensions.Logging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Transactions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Schemas
{
    internal class ZalsavexMetadataSchema
    {
        /// <summary>
        /// Used both as the schema name and as the name of its single field.
        /// </summary>
        private const string SchemaName = "ZalsavexMetadata";
        private const string SchemaDocumentation = "Zalsavex Metadata";
        private const string SchemaGuidStr = "396156EE-0D5F-4EFB-BD3B-8B9DE8727473";

        private readonly RevitTransactionsService transactionsService;
        private readonly ILogger<ZalsavexMetadataSchema> logger;
        /// <summary>
        /// A fixed GUID lets Lookup find the same schema again in later sessions and in other
        /// documents.
        /// </summary>
        private readonly Guid SchemaGuid = Guid.Parse(SchemaGuidStr);

        public ZalsavexMetadataSchema(
            RevitTransactionsService transactionsService,
            ILogger<ZalsavexMetadataSchema> logger)
        {
            this.transactionsService = transactionsService;
            this.logger = logger;
        }

        public Autodesk.Revit.DB.ExtensibleStorage.Schema GetSchema()
        {
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
            if (schema != null)
            {
                return schema;
            }

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetDocumentation(SchemaDocumentation);
            builder.SetVendorId("Zalsavex");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            // The only field is an array of bytes, read and written as IList<byte>.
            builder.AddArrayField(SchemaName, typeof(byte));
            return builder.Finish();
        }

        public void Write(Document document, byte[] metadataBytes)
        {
            document.ThrowIfNull(nameof(document));
            metadataBytes.ThrowIfNull(nameof(metadataBytes));

            var schema = GetSchema();

            var collector = new FilteredElementCollector(document);
            // Takes the first DataStorage element of any origin, not one tied to this schema.
            var dataStorage = collector.OfClass(typeof(DataStorage)).FirstElement();

            transactionsService.ExecuteInTransaction(() =>
            {
                // The element is created inside the transaction because Revit allows model changes
                // only in an open transaction; if the transaction does not start, nothing is
                // written and no error is raised.
                if (dataStorage == null)
                {
                    dataStorage = DataStorage.Create(document);
                }

                var entity = new Entity(schema);
                var field = schema.GetField(SchemaName);

                // Convert byte[] to IList<byte> explicitly before assignment
                entity.Set<IList<byte>>(field, metadataBytes.ToList());

                // Replaces any entity of this schema already stored on the element.
                dataStorage.SetEntity(entity);
            },
                document,
                "(Zalsavex) Write Metadata");
        }

        public bool TryRead(Document document, out byte[] metadataBytes)
        {
            // The empty array is what callers get on every false return.
            metadataBytes = Array.Empty<byte>();

            var schema = GetSchema();

            var collector = new FilteredElementCollector(document);
            var dataStorage = collector.OfClass(typeof(DataStorage)).FirstElement();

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

            // An entity whose schema GUID is empty is treated as nothing stored.
            if (entity == null || entity.SchemaGUID == Guid.Empty)
            {
                return false;
            }

            try
            {
                metadataBytes = entity.Get<IList<byte>>(schema.GetField(SchemaName)).ToArray();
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
            // Unlike TryRead, this throws when the document has no DataStorage element.
            var dataStorage = collector.OfClass(typeof(DataStorage)).FirstElement()
                ?? throw new InvalidOperationException("Data storage not found");

            // Returns false without deleting anything if the transaction does not start.
            var result = transactionsService.ExecuteInTransaction(() =>
            {
                return dataStorage.DeleteEntity(schema);
            },
                document,
                "(Zalsavex) Clear Metadata");

            // Logs "Metadata was removed." or "Metadata was not removed.".
            logger.LogInformation("Metadata was {Removed}removed.", result ? string.Empty : "not ");

            return result;
        }
    }
}
