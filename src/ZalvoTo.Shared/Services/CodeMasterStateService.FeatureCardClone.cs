/*
 * Builds a copy of an AI feature card in which every list property is a newly built list, so
 * adding to or removing from the copy's lists leaves the source card's lists unchanged.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Services
{
    public partial class CodeMasterStateService
    {
        /// <summary>
        /// The card must be non-null; a list that is null on the source becomes an empty list on
        /// the copy.
        /// </summary>
        private static ProjectAiFeatureCard? CloneAiFeatureCard(ProjectAiFeatureCard card)
        {
            // Evidence entries are passed through NormalizeAiEvidence rather than copied directly.
            return new ProjectAiFeatureCard
            {
                FeatureId = card.FeatureId,
                Title = card.Title,
                ScopePath = card.ScopePath,
                Summary = card.Summary,
                Highlights = card.Highlights?.ToList() ?? new(),
                DetailItems = card.DetailItems?.ToList() ?? new(),
                NodeIds = card.NodeIds?.ToList() ?? new(),
                Evidence = card.Evidence?.Select(NormalizeAiEvidence).ToList() ?? new(),
                Status = card.Status,
                Icon = card.Icon,
                Confidence = card.Confidence
            };
        }
    }
}
