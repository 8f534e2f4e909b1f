namespace CYREMEX.Engine.Cpu.Processor
{
  using System;

  /// <summary>
  /// Z80 processor core: registers, 64 KB of memory and the instructions it executes
  /// </summary>
  public class Z80Cpu
  {
    /// <summary>
    /// The 64 KB memory that programs run from
    /// </summary>
    public readonly byte[] Memory = new byte[0x10000];

    /// <summary>
    /// The 8-bit registers; F holds the flags S Z H P/V N C in bits 7 6 4 2 1 0
    /// </summary>
    public byte A, F, B, C, D, E, H, L;

    /// <summary>
    /// Stack pointer and program counter
    /// </summary>
    public ushort SP, PC;

    /// <summary>
    /// Set by HALT; Step does nothing while it is set
    /// </summary>
    public bool Halted;

    /// <summary>
    /// Creates the processor in its power-on state
    /// </summary>
    public Z80Cpu()
    {
      Reset();
    }

    /// <summary>
    /// Puts the processor into its power-on state: PC 0, SP and AF FFFFh, not halted
    /// </summary>
    public void Reset()
    {
      PC = 0;
      SP = 0xFFFF;
      A = F = 0xFF;
      Halted = false;
    }

    /// <summary>
    /// Fetches the instruction at PC and executes it; does nothing while halted
    /// </summary>
    public void Step()
    {
      if (Halted)
      {
        return;
      }
      int op = Next(), x = op >> 6, y = op >> 3 & 7, z = op & 7, p = y >> 1;
      bool even = (y & 1) == 0;
      if (op == 0x76)
      {
        Halted = true;
      }
      else if (x == 1)
      {
        Reg(y) = Reg(z);
      }
      else if (x == 2)
      {
        Alu(y, Reg(z));
      }
      else if (x == 3 && z == 6)
      {
        Alu(y, Next());
      }
      else if (op == 0)
      {
      }
      else if (x == 0 && z == 6)
      {
        Reg(y) = (byte)Next();
      }
      else if (x == 0 && z == 1 && even)
      {
        SetPair(p, Word(), false);
      }
      else if (x == 0 && z == 3)
      {
        SetPair(p, Pair(p, false) + (even ? 1 : -1), false);
      }
      else if (x == 0 && (z == 4 || z == 5))
      {
        int v = Reg(y), r = (v + (z == 4 ? 1 : -1)) & 0xFF;
        F = (byte)(F & 1 | SignZero(r) | (v ^ r) & 0x10 | (r == (z == 4 ? 0x80 : 0x7F) ? 4 : 0) | (z == 5 ? 2 : 0));
        Reg(y) = (byte)r;
      }
      else if (x == 0 && z == 0 && y >= 2)
      {
        int e = (sbyte)Next();
        if (y == 2 ? --B != 0 : y == 3 || Condition(y - 4))
        {
          PC = (ushort)(PC + e);
        }
      }
      else if (x == 3 && (op == 0xC3 || op == 0xCD || z == 2 || z == 4))
      {
        int nn = Word();
        if (op == 0xC3 || op == 0xCD || Condition(y))
        {
          if (op == 0xCD || z == 4)
          {
            Push(PC);
          }
          PC = (ushort)nn;
        }
      }
      else if (op == 0xC9 || x == 3 && z == 0)
      {
        if (op == 0xC9 || Condition(y))
        {
          PC = (ushort)Pop();
        }
      }
      else if (x == 3 && z == 5 && even)
      {
        Push(Pair(p, true));
      }
      else if (x == 3 && z == 1 && even)
      {
        SetPair(p, Pop(), true);
      }
      else
      {
        throw new NotSupportedException($"Opcode {op:X2}h is not supported");
      }
    }

    private int HL => H << 8 | L;

    private int Next() => Memory[PC++];

    private int Word() => Next() | Next() << 8;

    // r: B C D E H L (HL) A
    private ref byte Reg(int r)
    {
      switch (r)
      {
        case 0: return ref B;
        case 1: return ref C;
        case 2: return ref D;
        case 3: return ref E;
        case 4: return ref H;
        case 5: return ref L;
        case 6: return ref Memory[HL];
        default: return ref A;
      }
    }

    private int Pair(int p, bool af) => p < 3 ? Reg(2 * p) << 8 | Reg(2 * p + 1) : af ? A << 8 | F : SP;

    private void SetPair(int p, int v, bool af)
    {
      if (p < 3)
      {
        Reg(2 * p) = (byte)(v >> 8);
        Reg(2 * p + 1) = (byte)v;
      }
      else if (af)
      {
        A = (byte)(v >> 8);
        F = (byte)v;
      }
      else
      {
        SP = (ushort)v;
      }
    }

    private void Push(int v)
    {
      Memory[--SP] = (byte)(v >> 8);
      Memory[--SP] = (byte)v;
    }

    private int Pop() => Memory[SP++] | Memory[SP++] << 8;

    // cc: NZ Z NC C PO PE P M test the flags Z C P/V S, clear then set
    private bool Condition(int cc) => (F >> new[] { 6, 0, 2, 7 }[cc >> 1] & 1) == (cc & 1);

    private static int SignZero(int r) => r & 0x80 | ((r & 0xFF) == 0 ? 0x40 : 0);

    // op: ADD ADC SUB SBC AND XOR OR CP
    private void Alu(int op, int n)
    {
      int a = A, r, f;
      if (op >= 4 && op <= 6)
      {
        r = op == 4 ? a & n : op == 5 ? a ^ n : a | n;
        int bits = r ^ r >> 4;
        bits ^= bits >> 2;
        f = (op == 4 ? 0x10 : 0) | (~(bits ^ bits >> 1) & 1) << 2;
      }
      else
      {
        bool sub = op >= 2;
        int carry = op == 1 || op == 3 ? F & 1 : 0;
        r = sub ? a - n - carry : a + n + carry;
        f = (a ^ n ^ r) & 0x10 | r >> 8 & 1 | ((sub ? a ^ n : ~(a ^ n)) & (a ^ r) & 0x80) >> 5 | (sub ? 2 : 0);
      }
      F = (byte)(f | SignZero(r));
      if (op != 7)
      {
        A = (byte)r;
      }
    }
  }
}
