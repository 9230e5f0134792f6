/*
 * Estimates how much of a model's context window a conversation fills by adding up per-message
 * token counts and reporting the sum against a window size.
 */
using System;
using System.Collections.Generic;
using Telvizo.Core.Models;

namespace Telvizo.Services.Chat
{
    public class ContextCalculator
    {
        private const int DefaultContextSize = 2048;
        private const double CharsPerTokenEstimate = 4.0;
        public ContextUsage? Calculate(IReadOnlyList<Message> messages, int contextSize = DefaultContextSize)
        {
            // No messages yields null, not zero usage.
            if (messages.Count == 0)
            {
                return null;
            }
            var usedTokens = 0;
            foreach (var message in messages)
            {
                if (message.TokenCount is > 0)
                {
                    usedTokens += message.TokenCount.Value;
                }
                else
                {
                    // When a message has no positive stored count, its length is estimated
                    // instead: a 10-character message adds ceil(10 / 4.0) = 3 tokens.
                    usedTokens += (int)Math.Ceiling(message.Content.Length / CharsPerTokenEstimate);
                }
            }
            return new ContextUsage
            {
                UsedTokens = usedTokens,
                TotalTokens = contextSize
            };
        }
    }
}
