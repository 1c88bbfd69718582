/*
 * Holds a validation reply as an outer success flag and message wrapping an optional license
 * payload. Strings default to empty, while Data stays null unless set.
 */
using System;

namespace Tortabex
{
    // Paddle validation models
    public class PaddleValidationResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public PaddleLicenseData Data { get; set; }
    }

    public class PaddleLicenseData
    {
        public bool IsValid { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string LicenseType { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string CustomerId { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
    }
}
