using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Shared.Storage.DocumentDb
{
    public static class DocumentConfiguration
    {
        /// <summary>
        /// Starts an empty configuration. It must be passed to Configure on the database before any
        /// read or write of T.
        /// </summary>
        public static DocumentConfiguration<T> Create<T>()
        {
            return new DocumentConfiguration<T>();
        }
    }

    /// <summary>
    /// How one document type is stored: its type name, id, timestamp and update time, and the
    /// properties kept out of the body.
    /// </summary>
    public class DocumentConfiguration<T>
    {
        internal string DocumentType { get; private set; }
        internal PropertyInfo IdProperty { get; private set; }
        internal bool IsIdGenerated { get; private set; }
        /// <summary>
        /// On by default, so a generated id is drawn unless DisableSequence is called.
        /// </summary>
        internal bool IsSequenceEnabled { get; private set; } = true;
        internal Func<T, string> GetTimestamp { get; private set; }
        internal Func<string, string> ComputeNextTimestamp { get; private set; }
        internal HashSet<string> NotSerializedProperties { get; } = new HashSet<string>();
        internal bool IsUpdatedTimeLocal { get; private set; }
        /// <summary>
        /// The default hands back the document unchanged, so row metadata reaches the object only
        /// if a callback copies it in.
        /// </summary>
        internal Func<T, DocumentMetadata, T> UpdateDocumentMetadata { get; private set; } = (d, m) => d;

        public DocumentConfiguration<T> SetDocumentType(string documentType)
        {
            DocumentType = documentType;
            return this;
        }

        /// <summary>
        /// A generated id is drawn from the sequence when the document has none.
        /// </summary>
        public DocumentConfiguration<T> SetId<TId>(Expression<Func<T, TId>> id, bool isGenerated)
        {
            IdProperty = GetProperty(id);
            IsIdGenerated = isGenerated;
            return this;
        }

        public DocumentConfiguration<T> DisableSequence()
        {
            IsSequenceEnabled = false;
            return this;
        }

        /// <summary>
        /// The first timestamp is set on create; each update stores computeNext of the previous.
        /// </summary>
        public DocumentConfiguration<T> SetComputedTimestamp(Expression<Func<T, string>> timestamp, Func<string, string> computeNext)
        {
            // Compiled once here rather than on every update.
            GetTimestamp = timestamp.Compile();
            ComputeNextTimestamp = computeNext;
            return this;
        }

        public DocumentConfiguration<T> DoNotSerialize<TProperty>(Expression<Func<T, TProperty>> property)
        {
            // Only the property name is kept, so the JSON field removed later must carry that same
            // name.
            NotSerializedProperties.Add(GetProperty(property).Name);
            return this;
        }

        public DocumentConfiguration<T> SetUpdatedUtcTime(Expression<Func<T, DateTime>> updatedUtcTime, bool isLocalTime)
        {
            IsUpdatedTimeLocal = isLocalTime;
            return this;
        }

        public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
        {
            UpdateDocumentMetadata = updateDocumentMetadata;
            return this;
        }

        private static PropertyInfo GetProperty<TProperty>(Expression<Func<T, TProperty>> expression)
        {
            // A lambda such as x => (object)x.Id wraps the member in a Convert node, which is
            // stripped here. Anything other than a plain property access throws on the casts.
            var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
            return (PropertyInfo)((MemberExpression)body).Member;
        }
    }

    public class DocumentMetadata
    {
        public string Id { get; }

        public string Timestamp { get; }

        public DateTime UpdatedUtcTime { get; }

        public DocumentMetadata(string id, string timestamp, DateTime updatedUtcTime)
        {
            Id = id;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }
    }

    /// <summary>
    /// Immutable: All is shared, and each With returns a new query.
    /// </summary>
    public class DocumentQuery
    {
        /// <summary>
        /// Null ids and a null timestamp select every document of the type, whatever its timestamp.
        /// </summary>
        public static DocumentQuery All { get; } = new DocumentQuery(null, null);

        public string[] Ids { get; }

        public string Timestamp { get; }

        private DocumentQuery(string[] ids, string timestamp)
        {
            Ids = ids;
            Timestamp = timestamp;
        }

        /// <summary>
        /// Called with no ids, this gives an empty array, not null. That matches no document,
        /// unlike All.
        /// </summary>
        public DocumentQuery WithIds(params string[] ids)
        {
            return new DocumentQuery(ids, Timestamp);
        }

        public DocumentQuery WithTimestamp(string timestamp)
        {
            return new DocumentQuery(Ids, timestamp);
        }
    }
}
