namespace IxraNex.Core.Consolidation;

/// <summary>The phase of a consolidation publish (DESKTOP-WORKER.md ?Local Execution, step 5).</summary>
public enum ImportPhase
{
    Reading,
    Pdfs,
    Report,
}
