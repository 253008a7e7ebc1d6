/*
 * Turns a typed formula into a tree of nodes and evaluates that tree one whole channel at a time.
 * Each node returns an array with one value per sample. Parse runs in two stages. The Parser
 * constructor first splits the whole text into tokens, and then a recursive descent builds the
 * nodes. During that descent, channel names are turned into column indices through the supplied
 * callback and collected in Refs. Function names, argument counts and constant arguments are all
 * checked while parsing, so every error carries a character position. NaN marks a gap everywhere:
 * almost every node passes it through, and Evaluate turns infinities into NaN as well. The two
 * static tables at the end feed the help list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// A small expression engine that turns a formula the user typed into a channel of numbers.
/// Channel names are written in [square brackets], e.g. [Boost pressure actual].
/// The result has one value per data sample.
/// </summary>
public sealed class CalcExpr
{
    /// <summary>
    /// Null, empty or whitespace-only text fails with position 0. The resolve callback gets a
    /// trimmed channel name and must return a negative number if that channel does not exist.
    /// Lexing happens inside the Parser constructor, so a stray character is reported before any
    /// grammar check. References is the parser's Refs list: each name appears once, in the order it
    /// first occurs.
    /// </summary>
    public static CalcExpr Parse(string text, Func<string, int> resolve)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new CalcException("The formula is empty.", 0);
        var p = new Parser(text, resolve);
        var root = p.ParseAll();
        return new CalcExpr(root, p.Refs);
    }

    /// <summary>
    /// Private, so Parse is the only way to get an instance, and every instance has a formula that
    /// has already been checked.
    /// </summary>
    CalcExpr(Node root, List<string> refs)
    {
        _root = root;
        References = refs;
    }

    readonly Node _root;

    /// <summary>The channels the formula reads, so the recalculation knows what to follow.</summary>
    public IReadOnlyList<string> References { get; }

    /// <summary>One value per sample. data is [channel][sample], time is the matching millis.</summary>
    public double[] Evaluate(double[][] data, double[] timeMs)
    {
        // The sample count comes from timeMs alone, and every node builds arrays of exactly this
        // length. For example, 200 timestamps give 200 output values whatever the channel arrays
        // hold.
        int n = timeMs.Length;
        var ctx = new Ctx(data, timeMs, n);
        // For a formula that is only a channel reference, result is the caller's own column array.
        // Copying into a fresh output array below means the caller's data is never changed.
        var result = _root.Eval(ctx);
        // Anything that came out as +/-infinity spoils the graph autoscale and the statistics,
        // so it is reported as a gap instead.
        var output = new double[n];
        for (int i = 0; i < n; i++)
        {
            double v = result[i];
            output[i] = double.IsInfinity(v) ? double.NaN : v;
        }
        return output;
    }

    /// <summary>
    /// Holds the inputs of one Evaluate call. It is shared by every node in the tree while that
    /// call runs.
    /// </summary>
    sealed class Ctx
    {
        public readonly double[][] Data;
        public readonly double[] TimeMs;
        public readonly int N;
        public Ctx(double[][] d, double[] t, int n) { Data = d; TimeMs = t; N = n; }

        /// <summary>
        /// Treats Data[c] as the column for channel c and returns that stored array itself, not a
        /// copy, when it exists and has exactly N entries. No node may write into an array it gets
        /// from an input. Every node here writes only to its own new array.
        /// </summary>
        public double[] Col(int c) =>
            c >= 0 && c < Data.Length && Data[c] is { } col && col.Length == N
                ? col
                : Filled(c);

        /// <summary>
        /// Builds a column of length N, padded with NaN. With N = 4 and a stored column of 2 values
        /// [a, b], the result is [a, b, NaN, NaN]. An index with no column at all gives N NaNs.
        /// </summary>
        double[] Filled(int c)
        {
            // A reference that somehow does not line up. Missing samples are gaps, never zero.
            var src = c >= 0 && c < Data.Length ? Data[c] : null;
            var items = new double[N];
            for (int i = 0; i < N; i++) items[i] = src != null && i < src.Length ? src[i] : double.NaN;
            return items;
        }

        /// <summary>
        /// Seconds since the first sample. Timestamps of 1000 ms and 1500 ms give 0 and 0.5. It
        /// reads TimeMs[0], so it is only valid when there is at least one sample.
        /// </summary>
        public double Sec(int i) => (TimeMs[i] - TimeMs[0]) / 1000.0;
    }

    /// <summary>
    /// Every Eval must return an array of length c.N so that parents can index all their inputs
    /// with the same i.
    /// </summary>
    abstract class Node
    {
        public abstract double[] Eval(Ctx c);
        /// <summary>
        /// Only Const, and Unary over a constant, ever report a fixed value. WholeNumber relies on
        /// this when it checks the window of smooth and the shift of delay.
        /// </summary>
        public virtual bool TryConst(out double v) { v = 0; return false; }
    }

    sealed class Const(double v) : Node
    {
        public readonly double V = v;
        public override double[] Eval(Ctx c)
        {
            var a = new double[c.N];
            Array.Fill(a, V);
            return a;
        }
        public override bool TryConst(out double v) { v = V; return true; }
    }
    sealed class Ref(int col) : Node
    {
        readonly int _col = col;
        public override double[] Eval(Ctx c) => c.Col(_col);
    }
    /// <summary>
    /// Backs the name t in a formula: seconds since the first sample.
    /// </summary>
    sealed class TimeNode : Node
    {
        public override double[] Eval(Ctx c)
        {
            var a = new double[c.N];
            for (int i = 0; i < c.N; i++) a[i] = c.Sec(i);
            return a;
        }
    }
    /// <summary>
    /// Backs the name i in a formula: the sample number, counting from 0.
    /// </summary>
    sealed class IndexNode : Node
    {
        public override double[] Eval(Ctx c)
        {
            var a = new double[c.N];
            for (int i = 0; i < c.N; i++) a[i] = i;
            return a;
        }
    }

    sealed class Unary(char op, Node a) : Node
    {
        readonly char _op = op;
        readonly Node _a = a;
        /// <summary>
        /// A leading minus or plus keeps a constant constant. That is what lets delay([x], -3) take
        /// -3 as its shift. The ! operator is left out, so !3 is not treated as a fixed number.
        /// </summary>
        public override bool TryConst(out double v)
        {
            if (_op != '!' && _a.TryConst(out double x)) { v = _op == '-' ? -x : x; return true; }
            v = 0; return false;
        }
        public override double[] Eval(Ctx c)
        {
            var a = _a.Eval(c);
            var r = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                double v = a[i];
                // A gap stays a gap even under !. Otherwise ! gives 1 for 0 and 0 for any other
                // value, and + returns the value unchanged.
                r[i] = double.IsNaN(v) ? double.NaN : _op == '-' ? -v : _op == '!' ? (v == 0 ? 1 : 0) : v;
            }
            return r;
        }
    }

    /// <summary>
    /// Both sides are always evaluated over every sample before combining them. This means
    /// &amp;&amp; and || never skip evaluating their right-hand side.
    /// </summary>
    sealed class Binary(string op, Node a, Node b) : Node
    {
        readonly string _op = op;
        readonly Node _a = a, _b = b;
        public override double[] Eval(Ctx c)
        {
            var a = _a.Eval(c);
            var b = _b.Eval(c);
            var r = new double[c.N];
            for (int i = 0; i < r.Length; i++)
            {
                double x = a[i], y = b[i];
                // A missing sample in either input is missing in the answer too.
                if (double.IsNaN(x) || double.IsNaN(y)) { r[i] = double.NaN; continue; }
                switch (_op)
                {
                    case "+": r[i] = x + y; break;
                    case "-": r[i] = x - y; break;
                    case "*": r[i] = x * y; break;
                    // Dividing by zero, or taking a remainder by zero, gives a gap rather than
                    // infinity. Math.Pow can still give infinity (0 ^ -1) or NaN (-8 ^ 0.5).
                    // Evaluate turns the first into a gap, and the second already is one.
                    case "/": r[i] = y == 0 ? double.NaN : x / y; break;
                    case "%": r[i] = y == 0 ? double.NaN : x % y; break;
                    case "^": r[i] = Math.Pow(x, y); break;
                    // Gaps have already been filtered out above, so comparisons only ever see real
                    // numbers and always give exactly 1 or 0.
                    case "<": r[i] = x < y ? 1 : 0; break;
                    case ">": r[i] = x > y ? 1 : 0; break;
                    case "<=": r[i] = x <= y ? 1 : 0; break;
                    case ">=": r[i] = x >= y ? 1 : 0; break;
                    case "==": r[i] = x == y ? 1 : 0; break;
                    case "!=": r[i] = x != y ? 1 : 0; break;
                    // Any non-zero value counts as true. For example, 0.5 && -2 gives 1.
                    case "&&": r[i] = x != 0 && y != 0 ? 1 : 0; break;
                    case "||": r[i] = x != 0 || y != 0 ? 1 : 0; break;
                }
            }
            return r;
        }
    }

    /// <summary>
    /// All arguments are evaluated over the whole log first. Then, for each sample, they are copied
    /// into the scratch array g, which is reused from one sample to the next. If any argument is a
    /// gap at that sample, the function is not called and the answer is a gap. So min, max and the
    /// others never see NaN.
    /// </summary>
    sealed class FnNode(Func<double[], double> f, Node[] args) : Node
    {
        readonly Func<double[], double> _f = f;
        readonly Node[] _args = args;
        public override double[] Eval(Ctx c)
        {
            var av = new double[_args.Length][];
            for (int k = 0; k < av.Length; k++) av[k] = _args[k].Eval(c);
            var r = new double[c.N];
            var g = new double[av.Length];
            for (int i = 0; i < r.Length; i++)
            {
                bool gap = false;
                for (int k = 0; k < av.Length; k++) { g[k] = av[k][i]; gap |= double.IsNaN(g[k]); }
                r[i] = gap ? double.NaN : _f(g);
            }
            return r;
        }
    }

    sealed class IfNode(Node c, Node a, Node b) : Node
    {
        readonly Node _c = c, _a = a, _b = b;
        public override double[] Eval(Ctx c)
        {
            // Both branches are computed for every sample. Only the branch that is chosen reaches
            // the answer, so a gap in the other branch has no effect. A gap in the condition
            // itself gives a gap.
            var cond = _c.Eval(c); var a = _a.Eval(c); var b = _b.Eval(c);
            var r = new double[c.N];
            for (int i = 0; i < r.Length; i++)
                r[i] = double.IsNaN(cond[i]) ? double.NaN : cond[i] != 0 ? a[i] : b[i];
            return r;
        }
    }

    // The rate of change of a channel, in units per second. Central difference between the
    // neighbouring samples.
    sealed class Deriv(Node a) : Node
    {
        readonly Node _a = a;
        public override double[] Eval(Ctx c)
        {
            var x = _a.Eval(c);
            int n = c.N;
            var r = new double[n];
            for (int i = 0; i < n; i++)
            {
                // At the first and last sample the clamped neighbours turn the central difference
                // into a one-sided one. With times 0, 100 and 200 ms and values 0, 1 and 4, sample
                // 1 gives (4 - 0) / 0.2 = 20 and sample 0 gives (1 - 0) / 0.1 = 10. A log with a
                // single sample, or timestamps that do not increase, gives a gap.
                int i0 = Math.Max(0, i - 1), i1 = Math.Min(n - 1, i + 1);
                double span = (c.TimeMs[i1] - c.TimeMs[i0]) / 1000.0;
                r[i] = (i1 == i0 || span <= 0 || double.IsNaN(x[i1]) || double.IsNaN(x[i0])) ? double.NaN : (x[i1] - x[i0]) / span;
            }
            return r;
        }
    }

    // Running total of a channel over time, in units * seconds (trapezoidal sum). A step that
    // touches a missing sample is left out of the total rather than being counted as zero.
    sealed class Integ(Node a) : Node
    {
        readonly Node _a = a;
        public override double[] Eval(Ctx c)
        {
            var x = _a.Eval(c);
            int n = c.N;
            var r = new double[n];
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                // Each step adds the average of two neighbouring values times the time between
                // them. Values 2 and 4 taken 500 ms apart add 0.5 * 6 * 0.5 = 1.5. The total
                // starts at 0 on the first sample. Samples that are gaps still show the total
                // reached so far, not a gap.
                if (i > 0 && !double.IsNaN(x[i]) && !double.IsNaN(x[i - 1]))
                    sum += 0.5 * (x[i] + x[i - 1]) * ((c.TimeMs[i] - c.TimeMs[i - 1]) / 1000.0);
                r[i] = sum;
            }
            return r;
        }
    }

    // Moving average over a fixed number of samples, centred on the sample being calculated so
    // the result does not drift in time. This is a smooth *display* -- the underlying channel
    // a formula reads stays exactly as it was recorded.
    sealed class Smooth(Node a, int window) : Node
    {
        readonly Node _a = a;
        readonly int _w = window;
        public override double[] Eval(Ctx c)
        {
            var x = _a.Eval(c);
            int n = c.N;
            var r = new double[n];
            // Splits the window around the centre sample. A window of 5 uses 2 samples back and 2
            // ahead. A window of 4 uses 2 back and 1 ahead. Near either end of the log the window
            // is cut short rather than padded.
            int back = _w / 2, ahead = _w - 1 - back;
            for (int i = 0; i < n; i++)
            {
                double sum = 0; int used = 0;
                for (int j = Math.Max(0, i - back); j <= Math.Min(n - 1, i + ahead); j++)
                    if (!double.IsNaN(x[j])) { sum += x[j]; used++; }
                // Only the samples that are present in the window are averaged. The result is a
                // gap only when every sample in the window is missing.
                r[i] = used == 0 ? double.NaN : sum / used;
            }
            return r;
        }
    }

    // The same channel a fixed number of samples earlier. The shift is counted in samples,
    // not in seconds.
    sealed class Delay(Node a, int by) : Node
    {
        readonly Node _a = a;
        readonly int _d = by;
        public override double[] Eval(Ctx c)
        {
            var x = _a.Eval(c);
            var r = new double[c.N];
            for (int i = 0; i < r.Length; i++)
            {
                // A positive shift looks back and a negative one looks ahead. With a shift of 3
                // the first 3 results are gaps, and with a shift of -2 the last 2 are. A shift at
                // least as large as the log turns the whole result into gaps.
                int at = i - _d;
                r[i] = at < 0 || at >= r.Length ? double.NaN : x[at];
            }
            return r;
        }
    }

    // ---------------------------------------------------------------- lexer

    enum TokenKind { Num, Id, Ref, Op, LParen, RParen, Comma, End }
    /// <summary>
    /// Pos is the character offset into the formula that error messages point to. Num is filled in
    /// only for number tokens.
    /// </summary>
    readonly record struct Tok(TokenKind Kind, string Text, int Pos, double Num = 0);

    /// <summary>
    /// Works in two stages. The constructor turns the whole text into the _t list, which always
    /// ends with an End token. The grammar methods then walk that list with _p. None of them reads
    /// past End, so Cur is always in range.
    /// </summary>
    sealed class Parser
    {
        readonly string _s;
        readonly Func<string, int> _resolve;
        int _p;
        readonly List<Tok> _t = [];
        public readonly List<string> Refs = [];

        public Parser(string s, Func<string, int> resolve)
        {
            _s = s; _resolve = resolve;
            Lex();
        }

        void Lex()
        {
            int i = 0;
            while (i < _s.Length)
            {
                char c = _s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                int pos = i;
                if (c == '[')
                {
                    // A channel name, read verbatim. ]] inside it is a literal ], so a channel
                    // whose name really does end in one can still be picked from the list.
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        // Errors point at the opening [ rather than at the end of the text.
                        if (i >= _s.Length) throw new CalcException("A channel name is missing its closing ].", pos);
                        if (_s[i] == ']')
                        {
                            if (i + 1 < _s.Length && _s[i + 1] == ']') { sb.Append(']'); i += 2; continue; }
                            i++; break;
                        }
                        sb.Append(_s[i++]);
                    }
                    // The name is trimmed, so [ Engine speed ] looks up "Engine speed". Because a
                    // doubled ]] stands for one ], [a]]b] gives the name "a]b".
                    _t.Add(new Tok(TokenKind.Ref, sb.ToString().Trim(), pos));
                    continue;
                }
                // A number starts with a digit, or with a dot followed by a digit, so .5 is
                // accepted. A dot on its own falls through to the unexpected-character error.
                if (char.IsDigit(c) || (c == '.' && i + 1 < _s.Length && char.IsDigit(_s[i + 1])))
                {
                    while (i < _s.Length && (char.IsDigit(_s[i]) || _s[i] == '.')) i++;
                    if (i < _s.Length && (_s[i] is 'e' or 'E'))
                    {
                        int j = i + 1;
                        if (j < _s.Length && (_s[j] is '+' or '-')) j++;
                        if (j < _s.Length && char.IsDigit(_s[j]))
                        {
                            i = j;
                            while (i < _s.Length && char.IsDigit(_s[i])) i++;
                        }
                    }
                    string num = _s.Substring(pos, i - pos);
                    // Parsing with the invariant culture means the dot is always the decimal
                    // point, leaving the comma free to separate function arguments.
                    if (!double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        throw new CalcException($"'{num}' is not a valid number.", pos);
                    _t.Add(new Tok(TokenKind.Num, num, pos, v));
                    continue;
                }
                // Names are case-insensitive later on, and char.IsLetter also accepts letters
                // outside ASCII.
                if (char.IsLetter(c) || c == '_')
                {
                    while (i < _s.Length && (char.IsLetterOrDigit(_s[i]) || _s[i] == '_')) i++;
                    _t.Add(new Tok(TokenKind.Id, _s.Substring(pos, i - pos), pos));
                    continue;
                }
                // Two-character operators are checked before single characters so that <= is not
                // split into < and =. A lone =, & or | ends up in the default error.
                string two = i + 1 < _s.Length ? _s.Substring(i, 2) : "";
                if (two is "<=" or ">=" or "==" or "!=" or "&&" or "||")
                {
                    _t.Add(new Tok(TokenKind.Op, two, pos));
                    i += 2;
                    continue;
                }
                switch (c)
                {
                    case '+' or '-' or '*' or '/' or '%' or '^' or '<' or '>' or '!':
                        _t.Add(new Tok(TokenKind.Op, c.ToString(), pos)); i++; break;
                    case '(': _t.Add(new Tok(TokenKind.LParen, "(", pos)); i++; break;
                    case ')': _t.Add(new Tok(TokenKind.RParen, ")", pos)); i++; break;
                    case ',': _t.Add(new Tok(TokenKind.Comma, ",", pos)); i++; break;
                    default:
                        throw new CalcException($"Unexpected character '{c}'.", pos);
                }
            }
            // The End token sits just past the last character, so "ends too soon" errors point to
            // the end of the formula.
            _t.Add(new Tok(TokenKind.End, "", _s.Length));
        }

        Tok Cur => _t[_p];
        /// <summary>
        /// Only looks at the current token and never moves past it. The caller advances _p once a
        /// match is used.
        /// </summary>
        bool IsOp(params string[] ops)
        {
            if (Cur.Kind != TokenKind.Op) return false;
            foreach (var o in ops) if (Cur.Text == o) return true;
            return false;
        }

        // ---------------------------------------------------------- grammar

        /// <summary>Top level -- parses the whole formula; anything left over is an error.</summary>
        public Node ParseAll()
        {
            var n = Or();
            if (Cur.Kind != TokenKind.End)
                throw new CalcException(Cur.Kind == TokenKind.RParen ? "There is a ) with no matching (." : $"Unexpected '{Cur.Text}' here -- is an operator missing before it?", Cur.Pos);
            return n;
        }

        // || (lowest) ... unary and ^ (highest), the usual arithmetic order.
        Node Or()
        {
            // Precedence from loosest to tightest: ||, &&, comparison, + and -, *, / and %, unary,
            // ^, then single items. The while loops make each binary level group to the left, so 8
            // - 3 - 2 is (8 - 3) - 2 = 3.
            var a = And();
            while (IsOp("||")) { _p++; a = new Binary("||", a, And()); }
            return a;
        }
        Node And()
        {
            var a = Cmp();
            while (IsOp("&&")) { _p++; a = new Binary("&&", a, Cmp()); }
            return a;
        }
        Node Cmp()
        {
            // Deliberately not chained (a<b<c), so the result is always a 1/0 channel.
            var a = Add();
            // An if rather than a while. In a<b<c the second < is left unread, and ParseAll then
            // rejects it.
            if (IsOp("<", ">", "<=", ">=", "==", "!="))
            {
                string op = Cur.Text; _p++;
                a = new Binary(op, a, Add());
            }
            return a;
        }
        Node Add()
        {
            var a = Mul();
            while (IsOp("+", "-")) { string op = Cur.Text; _p++; a = new Binary(op, a, Mul()); }
            return a;
        }
        Node Mul()
        {
            var a = Un();
            while (IsOp("*", "/", "%")) { string op = Cur.Text; _p++; a = new Binary(op, a, Un()); }
            return a;
        }
        Node Un()
        {
            // Calls itself for stacked signs such as --x. It reaches ^ only through Pow, so -2^2
            // is -(2^2) = -4.
            if (IsOp("-", "+", "!"))
            {
                char op = Cur.Text[0]; _p++;
                return new Unary(op, Un());
            }
            return Pow();
        }
        Node Pow()
        {
            var a = Primary();
            if (IsOp("^"))
            {
                _p++;
                // Right-associative, and the exponent may itself be a unary minus (2^-2).
                return new Binary("^", a, Un());
            }
            return a;
        }

        Node Primary()
        {
            var t = Cur;
            switch (t.Kind)
            {
                case TokenKind.Num:
                    _p++;
                    return new Const(t.Num);

                case TokenKind.Ref:
                {
                    _p++;
                    // An unknown name fails at its [ position. Refs compares names exactly, so two
                    // spellings that resolve to the same column are both listed.
                    int col = _resolve(t.Text);
                    if (col < 0) throw new CalcException($"There is no channel called [{t.Text}] in this log.", t.Pos);
                    if (!Refs.Contains(t.Text)) Refs.Add(t.Text);
                    return new Ref(col);
                }

                case TokenKind.LParen:
                {
                    _p++;
                    var n = Or();
                    // The error points at the ( that was left unclosed.
                    if (Cur.Kind != TokenKind.RParen) throw new CalcException("A ( is missing its closing ).", t.Pos);
                    _p++;
                    return n;
                }

                case TokenKind.Id:
                {
                    _p++;
                    // Names are lowercased, so PI and Sqrt( work. Without a following ( only pi,
                    // e, t and i are allowed. A function name written without brackets gets the
                    // square-bracket hint instead.
                    string id = t.Text.ToLowerInvariant();
                    if (Cur.Kind != TokenKind.LParen)
                    {
                        switch (id)
                        {
                            case "pi": return new Const(Math.PI);
                            case "e": return new Const(Math.E);
                            case "t": return new TimeNode();
                            case "i": return new IndexNode();
                            default:
                                throw new CalcException($"'{t.Text}' is not known here. Put a channel name in [square brackets], e.g. [{t.Text}].", t.Pos);
                        }
                    }
                    _p++;
                    var args = new List<Node>();
                    var argPos = new List<int>();
                    // An empty list such as abs() passes this stage, so that Need can report it as
                    // the wrong number of arguments. argPos keeps where each argument starts, so
                    // errors about the second argument can point at it.
                    if (Cur.Kind != TokenKind.RParen)
                    {
                        while (true)
                        {
                            argPos.Add(Cur.Pos);
                            args.Add(Or());
                            if (Cur.Kind != TokenKind.Comma) break;
                            _p++;
                        }
                    }
                    if (Cur.Kind != TokenKind.RParen) throw new CalcException($"The call to {t.Text}( is missing its closing ).", t.Pos);
                    _p++;
                    return MakeCall(id, t, args, argPos);
                }

                default:
                    throw new CalcException(t.Kind == TokenKind.End ? "The formula ends too soon -- something is missing after the last operator." : $"Unexpected '{t.Text}' here.", t.Pos);
            }
        }

        Node MakeCall(string name, Tok at, List<Node> a, List<int> pos)
        {
            // Functions that take one value. Inputs outside the domain give NaN: a negative input
            // for sqrt, a zero or negative input for ln and log, and Math.Asin or Math.Acos
            // outside -1..1. exp can overflow to infinity, and Evaluate then turns that into a
            // gap.
            Func<double[], double>? one = name switch
            {
                "abs" => v => Math.Abs(v[0]),
                "sqrt" => v => v[0] < 0 ? double.NaN : Math.Sqrt(v[0]),
                "exp" => v => Math.Exp(v[0]),
                "ln" => v => v[0] <= 0 ? double.NaN : Math.Log(v[0]),
                "log" => v => v[0] <= 0 ? double.NaN : Math.Log10(v[0]),
                "sin" => v => Math.Sin(v[0]),
                "cos" => v => Math.Cos(v[0]),
                "tan" => v => Math.Tan(v[0]),
                "asin" => v => Math.Asin(v[0]),
                "acos" => v => Math.Acos(v[0]),
                "atan" => v => Math.Atan(v[0]),
                "floor" => v => Math.Floor(v[0]),
                "ceil" => v => Math.Ceiling(v[0]),
                "round" => v => Math.Round(v[0], MidpointRounding.AwayFromZero),
                "sign" => v => Math.Sign(v[0]),
                _ => null,
            };
            if (one != null) { Need(1, 1, ref at, a); return new FnNode(one, a.ToArray()); }

            switch (name)
            {
                case "pow":
                    Need(2, 2, ref at, a);
                    return new FnNode(v => Math.Pow(v[0], v[1]), a.ToArray());
                case "atan2":
                    Need(2, 2, ref at, a);
                    return new FnNode(v => Math.Atan2(v[0], v[1]), a.ToArray());
                case "min":
                    Need(1, -1, ref at, a);
                    return new FnNode(v => { double m = v[0]; for (int i = 1; i < v.Length; i++) if (v[i] < m) m = v[i]; return m; }, a.ToArray());
                case "max":
                    Need(1, -1, ref at, a);
                    return new FnNode(v => { double m = v[0]; for (int i = 1; i < v.Length; i++) if (v[i] > m) m = v[i]; return m; }, a.ToArray());
                case "avg":
                    Need(1, -1, ref at, a);
                    // A plain mean of all the arguments at each sample. Gaps never get here,
                    // because FnNode skips those samples.
                    return new FnNode(v => { double s = 0; foreach (var x in v) s += x; return s / v.Length; }, a.ToArray());
                case "clamp":
                    Need(3, 3, ref at, a);
                    // The lower limit is applied first and the upper one second. If lo is above hi
                    // the answer is always hi: clamp(5, 10, 2) gives max(5, 10) = 10 and then
                    // min(10, 2) = 2.
                    return new FnNode(v => Math.Min(Math.Max(v[0], v[1]), v[2]), a.ToArray());
                case "if":
                    Need(3, 3, ref at, a);
                    // Built as an IfNode rather than an FnNode, so a gap in the branch that is not
                    // chosen does not wipe out the sample.
                    return new IfNode(a[0], a[1], a[2]);
                case "d":
                    Need(1, 1, ref at, a);
                    return new Deriv(a[0]);
                case "integ":
                    Need(1, 1, ref at, a);
                    return new Integ(a[0]);
                case "smooth":
                {
                    Need(2, 2, ref at, a);
                    // The window has to be the same for every sample, so it must be a constant
                    // whole number. Both errors point at the second argument.
                    int w = WholeNumber(a[1], at, "the window of smooth( ) must be a whole number of samples, e.g. smooth([x], 5)", pos[1]);
                    if (w < 1 || w > 10000) throw new CalcException("The window of smooth( ) must be between 1 and 10000 samples.", pos[1]);
                    return new Smooth(a[0], w);
                }
                case "delay":
                {
                    Need(2, 2, ref at, a);
                    // Only a whole-number check here. Zero and negative shifts are accepted, and a
                    // negative shift reads later samples.
                    int n = WholeNumber(a[1], at, "the shift of delay( ) must be a whole number of samples, e.g. delay([x], 3)", pos[1]);
                    return new Delay(a[0], n);
                }
                default:
                    // Shows the name as the user typed it, not in lowercase.
                    throw new CalcException($"There is no function called {at.Text}(. See the function list.", at.Pos);
            }
        }

        /// <summary>
        /// Only a number, or a number with a leading sign, counts as constant here. The Floor check
        /// rejects 2.5. The 1e9 limit keeps the cast to int within range.
        /// </summary>
        static int WholeNumber(Node n, Tok at, string message, int pos)
        {
            // The window and shift have to be the same for every sample, so they cannot come
            // from a channel. A plain number or 2+3 is the natural way to write them.
            if (n.TryConst(out double v) && v == Math.Floor(v) && Math.Abs(v) < 1e9)
                return (int)v;
            throw new CalcException(message, pos);
        }

        /// <summary>
        /// A negative max means there is no upper limit. sqrt() gives "sqrt takes 1 argument, not
        /// 0.", min() gives "min takes at least 1 argument, not 0.", and pow(1,2,3) gives "pow
        /// takes 2 arguments, not 3." The name is shown as typed.
        /// </summary>
        internal static void Need(int min, int max, ref Tok at, List<Node> a)
        {
            if (a.Count < min || (max >= 0 && a.Count > max))
                throw new CalcException($"{at.Text} takes {(max < 0 ? $"at least {min}" : min == max ? min.ToString() : $"{min} to {max}")} argument{((max < 0 ? min : max) == 1 ? "" : "s")}, not {a.Count}.", at.Pos);
        }
    }

    // ---------------------------------------------------------------- the menu

    /// <summary>The functions the expression box understands, for the help list.</summary>
    public static readonly (string Name, string Usage, string Help)[] FunctionHelp =
    [
        ("abs", "abs(x)", "absolute value"),
        ("sqrt", "sqrt(x)", "square root"),
        ("pow", "pow(x, y)", "x to the power y (same as x ^ y)"),
        ("exp", "exp(x)", "e to the power x"),
        ("ln", "ln(x)", "natural logarithm"),
        ("log", "log(x)", "base-10 logarithm"),
        ("sin", "sin(x)", "sine, x in radians"),
        ("cos", "cos(x)", "cosine, x in radians"),
        ("tan", "tan(x)", "tangent, x in radians"),
        ("asin", "asin(x)", "arc sine"),
        ("acos", "acos(x)", "arc cosine"),
        ("atan", "atan(x)", "arc tangent"),
        ("atan2", "atan2(y, x)", "angle of (x, y)"),
        ("floor", "floor(x)", "round down"),
        ("ceil", "ceil(x)", "round up"),
        ("round", "round(x)", "round to nearest"),
        ("sign", "sign(x)", "-1, 0 or 1"),
        ("min", "min(a, b, ...)", "smallest of the values, sample by sample"),
        ("max", "max(a, b, ...)", "largest of the values, sample by sample"),
        ("avg", "avg(a, b, ...)", "average of the values, sample by sample"),
        ("clamp", "clamp(x, lo, hi)", "limit x to the range lo..hi"),
        ("if", "if(cond, a, b)", "a where cond is non-zero, otherwise b"),
        ("d", "d(x)", "rate of change per second"),
        ("integ", "integ(x)", "running total of x over seconds"),
        ("smooth", "smooth(x, n)", "moving average over n samples (centred)"),
        ("delay", "delay(x, n)", "the value n samples earlier"),
    ];

    /// <summary>
    /// Sample formulas shown to the user. Each one parses only if the open log has channels with
    /// the names used in it.
    /// </summary>
    public static readonly (string Title, string Body)[] Examples =
    [
        ("Requested = actual + error", "[Boost pressure actual] + [Boost pressure error]"),
        ("Error = requested - actual", "[Boost pressure requested] - [Boost pressure actual]"),
        ("Percent difference", "([A] - [B]) / [B] * 100"),
        ("Rate of change", "d([Engine speed])"),
        ("Smoothed channel", "smooth([Boost pressure actual], 5)"),
        ("Conversion: kPa to bar", "[Boost pressure actual] / 100"),
        ("Condition flag", "if([Engine speed] > 3000, 1, 0)"),
    ];
}
