/*
 * Pairs a matched document id with its float score.
 */
namespace DallaBex;

public readonly struct LorrovexVectorMatch
{
    public LorrovexVectorMatch(string documentId, float score)
    {
        DocumentId = documentId;
        Score = score;
    }

    public string DocumentId { get; }
    public float Score { get; }
}
