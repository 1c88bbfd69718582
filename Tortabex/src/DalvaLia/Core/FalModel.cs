using System;
using System.Collections.Generic;

namespace DalvaLia.Core
{
    /// <summary>Single vision model.
    /// multiImage=false → sends the first image url under ImageField
    /// multiImage=true  → sends the full list of urls under ImageField</summary>
    public sealed class FalModel
    {
        /// <summary>ApiProvider of the models Tripo serves.</summary>
        public const string KeyTrippo = "tripo";
        /// <summary>ApiProvider of the Hunyuan 3D models; their ids read "hi3d:generate-type:face-count".</summary>
        public const string KeyDanke = "hi3d";
        /// <summary>Tripo single-image ids are this prefix plus the model version.</summary>
        public const string UseTripoPrefix = "tripo:";
        /// <summary>Tripo multiview ids are this prefix plus the model version.</summary>
        public const string UseMultiviewPrefix = "tripo-multiview:";

        public string Name
        {
            get;
        }

        public string ModelId
        {
            get;
        }

        /// <summary>fal field name the image url(s) are sent under.</summary>
        public string ImageField
        {
            get;
        }

        public string Price
        {
            get;
        }

        public bool MultiImage
        {
            get;
        }

        /// <summary>True when this model runs locally rather than through fal.ai.</summary>
        public bool Local
        {
            get;
        }

        public string? Notes
        {
            get;
        }

        /// <summary>Which backend serves this model. Local models have
        /// no external provider at all.</summary>
        public string? ApiProvider
        {
            get;
        }

        private readonly IReadOnlyDictionary<string, object?> _extra;
        private readonly IReadOnlyDictionary<DetailLevel, Dictionary<string, object?>> _detailParams;

        public FalModel(
            string name,
            string modelId,
            string imageField,
            string? price = null,
            bool multiImage = false,
            bool local = false,
            string? notes = null,
            string? apiProvider = null,
            Dictionary<string, object?>? extra = null,
            Dictionary<DetailLevel, Dictionary<string, object?>>? detailParams = null)
        {
            Name = name;
            ModelId = modelId;
            ImageField = imageField;
            Price = price;
            MultiImage = multiImage;
            Local = local;
            // Notes is declared nullable but is never null after construction, since a missing
            // value becomes an empty string.
            Notes = notes ?? "";

            // A non-local model with no explicit provider defaults to the fal segment, while a
            // local one stays null unless a provider is passed in.
            ApiProvider = apiProvider ?? (local
                ? null
                : FalModelQuery.ProviderSegment);

            // Empty dictionaries stand in for missing extras and detail params, so BuildPayload
            // and DetailFlag never need a null check.
            _extra = extra ?? new Dictionary<string, object?>();
            _detailParams = detailParams ?? new Dictionary<DetailLevel, Dictionary<string, object?>>();
        }

        /// <summary>
        /// Price falls back to "free" only when null, so the label doubles as the lookup key for
        /// ByLabel; two models with the same name and price get the same label and only the first
        /// is ever found.
        /// </summary>
        public string Label => Name + " — " + (Price ?? "free");

        /// <summary>Boolean detail-param flag for the given detail level;
        /// false when the key is missing or not a bool.</summary>
        public bool DetailFlag(DetailLevel detail, string key) =>
            _detailParams.TryGetValue(detail, out Dictionary<string, object?>? p) &&
            p.TryGetValue(key, out object? val) &&
            val is bool b && b;

        /// <summary>Build the fal.ai request payload. Caller supplies one image
        /// URL for single-image models or the full list for multi-image. The
        /// model's ImageField decides the wire key; detail-level params and
        /// any constant extras are layered on top.</summary>
        public Dictionary<string, object?> BuildPayload(IReadOnlyList<string> imageUrls, DetailLevel detail)
        {
            // An empty list is rejected even for single-image models, because the single-image
            // branch reads imageUrls[0].
            if (imageUrls is null || imageUrls.Count == 0)
            {
                throw new ArgumentException("Pass at least one image URL.", nameof(imageUrls));
            }

            Dictionary<string, object?> payload = new(StringComparer.Ordinal);

            // Constant extras apply to every request for this model
            foreach (KeyValuePair<string, object?> kv in _extra)
            {
                payload[kv.Key] = kv.Value;
            }

            // Image payload based on whether the model takes a list or a single url.
            if (MultiImage)
            {
                // The urls are copied into a new list, so later changes to the caller's list do
                // not alter the payload.
                payload[ImageField] = new List<string>(imageUrls);
            }
            else
            {
                // Single-image models silently drop every url after the first.
                payload[ImageField] = imageUrls[0];
            }

            // Detail-level overrides last — they win over extras if keys collide
            if (_detailParams.TryGetValue(detail, out Dictionary<string, object?>? p))
            {
                foreach (KeyValuePair<string, object?> kv in p)
                {
                    payload[kv.Key] = kv.Value;
                }
            }

            return payload;
        }
    }
}
