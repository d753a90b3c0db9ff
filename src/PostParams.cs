namespace JalraDex
{
    /// <summary>
    /// The same pairs as GetParams, sent by SmartRequest as the request's form body.
    /// </summary>
    public class PostParams : GetParams
    {
    }
}
