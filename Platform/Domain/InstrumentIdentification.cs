/*
 * Maps product ids and product names to the instrument types listed in InstrumentTypes.json, which
 * is read and parsed once, on the first call that needs it. Every lookup is a linear search of
 * those records, and an id or name that matches none gives 0, null, false or the caller's default
 * rather than an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// The instrument types the platform knows, read from InstrumentTypes.json beside the assembly.
    /// </summary>
    public static class InstrumentIdentification
    {
        /// <summary>
        /// Lazy defers reading the file to first access and, in its default thread-safety mode,
        /// runs the loader once even with concurrent callers; a missing or malformed file throws on
        /// that access.
        /// </summary>
        private static readonly Lazy<List<TypeRecord>> Records = new Lazy<List<TypeRecord>>(() =>
            JsonSerializer.Deserialize<List<TypeRecord>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "InstrumentTypes.json"))));

        public static IEnumerable<InstrumentType> InstrumentTypes
        {
            // New InstrumentType objects are built on each get, so callers can change them without
            // touching the records.
            get { return Records.Value.Select(r => r.ToInstrumentType()).ToList(); }
        }

        /// <summary>
        /// The product id of a product name; 0 when the product is unknown.
        /// </summary>
        public static short GetProductId(string product)
        {
            // When two records share a product name, the first one wins; the comparison is exact
            // and case-sensitive.
            var record = Records.Value.FirstOrDefault(r => r.Product == product);
            return record == null ? (short)0 : record.ProductId;
        }

        public static string GetProduct(InstrumentType instrumentType)
        {
            return instrumentType == null ? null : GetProduct(instrumentType.ProductId, null);
        }

        public static string GetProduct(short productId, string defaultProduct)
        {
            var record = Find(productId);
            return record == null ? defaultProduct : record.Product;
        }

        public static bool IsSameInstrumentType(InstrumentType instrumentType, string product)
        {
            // Compares by product id only, so an unknown product name, which gives 0, matches just
            // a type whose ProductId is 0.
            return instrumentType != null && instrumentType.ProductId == GetProductId(product);
        }

        public static string GetInstrumentIdentifier(short productId)
        {
            return Find(productId)?.Identifier;
        }

        public static InstrumentType GetInstrumentType(short productId)
        {
            return Find(productId)?.ToInstrumentType();
        }

        public static string GetInstrumentName(short productId)
        {
            return Find(productId)?.Name;
        }

        /// <summary>
        /// Shared by every product-id lookup; null when no record has the id, which the callers
        /// turn into null or a default.
        /// </summary>
        private static TypeRecord Find(short productId)
        {
            return Records.Value.FirstOrDefault(r => r.ProductId == productId);
        }

        private class TypeRecord
        {
            public Guid Id { get; set; }

            public string Product { get; set; }

            public short ProductId { get; set; }

            public string Identifier { get; set; }

            public string Name { get; set; }

            public InstrumentType ToInstrumentType()
            {
                return new InstrumentType { Id = Id, Name = Name, Identifier = Identifier, ProductId = ProductId };
            }
        }
    }
}
