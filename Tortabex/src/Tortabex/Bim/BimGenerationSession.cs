using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Tortabex.Bim
{
    /// <summary>
    /// Per-document identity prefixes for managed BIM generation.
    ///
    /// The prefix MUST be document-scoped, so a pass in one document cannot take
    /// another document's output for its own.
    /// </summary>
    internal static class BimGenerationSession
    {
        private sealed class Token
        {
            public Document Document { get; init; }
            /// <summary>
            /// Each token makes a new GUID once, so a document keeps the same prefix for as long as
            /// its token stays in the list.
            /// </summary>
            public string Prefix { get; } =
                $"{ZalnoNiaStorage.PixyIdPrefix}{Guid.NewGuid():N}_";
        }

        // Tokens of closed documents are pruned on every access so they do not pile up.
        private static readonly List<Token> Tokens = new List<Token>();

        public static bool SameDocument(Document first, Document second)
        {
            // Disposed documents are never treated as equal, so a stale token can never match a
            // document opened later.
            return first is not null && second is not null
                && first.IsValidObject && second.IsValidObject
                && first.Equals(second);
        }

        public static void Prune()
        {
            // Drops tokens whose document has closed; a reopened document gets a new prefix.
            Tokens.RemoveAll(t => !t.Document.IsValidObject);
        }

        public static void Clear() => Tokens.Clear();

        public static string Prefix(Document doc)
        {
            if (doc is null || !doc.IsValidObject)
                throw new ArgumentException(PixyText.BIM_InvalidGenerationDocument, nameof(doc));

            Prune();
            // Found by document equality, not by title or path, so two open copies of a file get
            // different prefixes.
            var token = Tokens.FirstOrDefault(t => SameDocument(t.Document, doc));
            if (token is null)
            {
                token = new Token { Document = doc };
                Tokens.Add(token);
            }
            return token.Prefix;
        }
    }

    internal sealed class StudioNativeResult
    {
        public List<string> Created { get; } = new List<string>();
        public List<string> Notices { get; } = new List<string>();
    }
}
