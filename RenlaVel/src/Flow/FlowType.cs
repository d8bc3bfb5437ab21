namespace RenlaVel.Flow
{
    /// <summary>
    /// The kind of flow the licence engine runs; the numbers are the engine's.
    /// </summary>
    public enum FlowType
    {
        Activation = 0,
    }

    /// <summary>
    /// The step a flow has reached; the numbers are the engine's.
    /// </summary>
    public enum FlowElement
    {
        Invalid = 0,
    }
}
