/*
 * Record of the five strings sent with the pre-boot request. Each defaults to empty, so a caller
 * can pass only some of them.
 */
#nullable enable



namespace ALVERO.Bootstrap.Internals;

record AlveroPreBootParams
{
    public AlveroPreBootParams(
        string evoPiva = "",
        string evoLic = "",
        string fbUser = "",
        string fbPswd = "",
        string fbSysPswd = "")
    {
        EvoPiva   = evoPiva;
        EvoLic    = evoLic;
        FbUser    = fbUser;
        FbPswd    = fbPswd;
        // The receiving mapper copies each value into the session as it is.
        FbSysPswd = fbSysPswd;
    }

    public string EvoPiva { get; init; }

    public string EvoLic { get; init; }

    public string FbUser { get; init; }

    public string FbPswd { get; init; }

    public string FbSysPswd { get; init; }
}
