namespace CYREMEX.Engine.Cpu
{
  using CpuProcessor = Processor.Z80Cpu;

  /// <summary>
  /// CPU unit integrator
  /// </summary>
  public sealed class CpuUnit : CpuProcessor
  {
    /// <summary>
    /// Adds no state or behaviour; all execution comes from Z80Cpu.
    /// </summary>
    public CpuUnit()
      : base()
    {

    }
  }
}
