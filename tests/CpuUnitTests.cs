namespace CYREMEX.Engine.Cpu
{
  using System;
  using System.Linq;
  using Xunit;

  public class CpuUnitTests
  {
    private static CpuUnit Run(params byte[] code)
    {
      var cpu = new CpuUnit();
      code.CopyTo(cpu.Memory, 0);
      for (int i = 0; i < 100 && !cpu.Halted; i++)
      {
        cpu.Step();
      }
      return cpu;
    }

    [Fact]
    public void ProgramRunsToHalt()
    {
      var cpu = Run(
        0x21, 0x00, 0x80, 0x06, 0x03, 0x3E, 0x00, // LD HL,8000h; LD B,3; LD A,0
        0x80, 0x77, 0x23, 0x10, 0xFB,             // loop: ADD A,B; LD (HL),A; INC HL; DJNZ loop
        0x01, 0x34, 0x12, 0xC5, 0xD1,             // LD BC,1234h; PUSH BC; POP DE
        0xCD, 0x15, 0x00, 0x76, 0x3C, 0xC9);      // CALL 0015h; HALT; 0015h: INC A; RET
      cpu.Step();
      Assert.True(cpu.Halted);
      Assert.Equal(0x15, cpu.PC);
      Assert.Equal(new byte[] { 3, 5, 6 }, cpu.Memory.Skip(0x8000).Take(3));
      Assert.Equal(new[] { 7, 0x12, 0x34, 0x12, 0x34, 0x80, 0x03 }, new[] { cpu.A, cpu.B, cpu.C, cpu.D, cpu.E, cpu.H, cpu.L }.Select(r => (int)r));
      Assert.Equal(0xFFFF, cpu.SP);
      Assert.Equal(0x14, cpu.Memory[0xFFFD]); // the return address, low byte first
    }

    // LD A,a; op n; HALT. Reset leaves every flag set, so the carry is 1 beforehand.
    [Theory]
    [InlineData(0x88, 0xC6, 0x88, 0x10, 0x15)] // ADD: H V C
    [InlineData(0x01, 0xCE, 0x01, 0x03, 0x00)] // ADC adds the carry
    [InlineData(0x10, 0xD6, 0x20, 0xF0, 0x83)] // SUB with borrow: S N C
    [InlineData(0x05, 0xFE, 0x05, 0x05, 0x42)] // CP keeps A: Z N
    [InlineData(0x0F, 0xE6, 0x03, 0x03, 0x14)] // AND: H, even parity
    [InlineData(0x0F, 0xEE, 0x01, 0x0E, 0x00)] // XOR: odd parity
    [InlineData(0x7F, 0x3C, 0x00, 0x80, 0x95)] // INC A, then NOP: S H V, C kept
    [InlineData(0x80, 0x3D, 0x00, 0x7F, 0x17)] // DEC A, then NOP: H V N, C kept
    public void ArithmeticAndLogicSetTheFlags(int a, int op, int n, int result, int flags)
    {
      var cpu = Run(0x3E, (byte)a, (byte)op, (byte)n, 0x76);
      Assert.Equal(result, cpu.A);
      Assert.Equal(flags, cpu.F);
    }

    // LD BC,flags; PUSH BC; POP AF puts the flags into F; a jump taken skips INC B.
    [Theory]
    [InlineData(0x40, false, new byte[] { 0xC2, 0x0A, 0x00 })] // JP NZ
    [InlineData(0x04, true, new byte[] { 0xEA, 0x0A, 0x00 })]  // JP PE
    [InlineData(0x00, false, new byte[] { 0xFA, 0x0A, 0x00 })] // JP M
    [InlineData(0x01, true, new byte[] { 0xDC, 0x0A, 0x00 })]  // CALL C
    [InlineData(0x40, true, new byte[] { 0x28, 0x01 })]        // JR Z
    [InlineData(0x01, false, new byte[] { 0x30, 0x01 })]       // JR NC
    public void ConditionalJumpsFollowTheFlags(int flags, bool taken, byte[] jump)
    {
      var cpu = Run(new byte[] { 0x01, (byte)flags, 0x00, 0xC5, 0xF1 }.Concat(jump).Concat(new byte[] { 0x04, 0x76 }).ToArray());
      Assert.Equal(taken ? 0 : 1, cpu.B);
    }

    [Fact]
    public void UnlistedOpcodeThrows()
    {
      var error = Assert.Throws<NotSupportedException>(() => Run(0xED));
      Assert.Contains("ED", error.Message);
    }
  }
}
