namespace QuickerRpc.AgentModel.Search;

/// <summary>One ranked hit of an in-memory search index.</summary>
public sealed class SearchHit
{
    public SearchHit(object payload, int score)
    {
        Payload = payload;
        Score = score;
    }

    public object Payload { get; }

    public int Score { get; }
}
