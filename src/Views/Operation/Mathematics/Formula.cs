/*
 * Turns user formula strings into one C# class, compiles it in memory with CodeDom and hands back
 * one delegate per formula. Tokenizer splits a formula with a regex into typed tokens and merges a
 * name followed by "(" into a call token. AppendAsCSharpCode maps calls to Math methods or
 * generated helpers, maps variables to scaled array elements and records the channels a formula
 * reads. Compile places each formula as a case of a switch in one Execute method. A failure in
 * translation or compilation yields an error Result carrying the formula's index, and a successful
 * Result is copied onto Formula objects by Apply.
 */
using Albeno;
using Albeno.Common.Ui;
using Albeno.Net.Streaming;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.CSharp;

namespace IDS.Views.Operation.Mathematics
{
	static class Tokenizer
	{
		public enum TokenTypeInternal
		{
			Number,
			Delimiter,
			Operator,
			Identifier,
			Call
		};

		static readonly Regex s_regex;
		static readonly TokenTypeInternal[] s_groupIndexToTokenType;
		static readonly (TokenTypeInternal Type, string Value) OpeningBracketToken = (TokenTypeInternal.Delimiter, "(");

		static Tokenizer()
		{
			// Identifier comes before Number, so "x2" is one identifier, while "2x" yields Number
			// "2" then Identifier "x"; characters matching no group, such as spaces, are skipped
			// without a token.
			s_regex = new Regex($"(?<{TokenTypeInternal.Identifier}>[a-zA-Z_][a-zA-Z0-9_]*)|(?<{TokenTypeInternal.Number}>[0-9]+\\.?[0-9]*)|(?<{TokenTypeInternal.Operator}>[\\+\\-\\*\\/%^<>&\\|=])|(?<{TokenTypeInternal.Delimiter}>[\\(\\)\\.,;])");
			// GetGroupNames lists the whole-match group "0" first, so after Skip(1) entry k
			// belongs to regex group k+1; Tokenize subtracts 1 to match this.
			s_groupIndexToTokenType = s_regex.GetGroupNames().Skip(1).Select(x => (TokenTypeInternal)Enum.Parse(typeof(TokenTypeInternal), x)).ToArray();
		}

		public static List<(TokenTypeInternal Type, string Value)> Tokenize(string formula)
		{
			var result = new List<(TokenTypeInternal Type, string Value)>();

			foreach (Match match in s_regex.Matches(formula))
			{
				for (int groupIndex = 1; groupIndex < match.Groups.Count; groupIndex++)
				{
					if (match.Groups[groupIndex].Success)
					{
						// The groups are alternatives, so at most one succeeds for a match; the
						// first successful group decides the type.
						result.Add((s_groupIndexToTokenType[groupIndex - 1], match.Value));
						break;
					}
				}
			}

			// Example: "sin(x)" becomes Call "sin", Identifier "x", Delimiter ")"; the removed "("
			// is written back after the function name during translation.
			for (int i = 0; i < result.Count - 1; i++)
			{
				if (result[i].Type == TokenTypeInternal.Identifier && result[i + 1].Equals(OpeningBracketToken))
				{
					result.RemoveAt(i + 1);
					result[i] = (TokenTypeInternal.Call, result[i].Value);
				}
			}

			return result;
		}
	}

	public sealed class Formula : BindableBase
	{
		private string _name;

		public string Name
		{
			get => _name;
			set => SetProperty(ref _name, value);
		}
		public string Value { get; set; }
		public string Unit;
		public bool IsReadOnly;

		public ChannelType UsedChannelTypes;
		public FormulaDelegate Execute;
	}

	static class FormulaCompiler
	{
		/// <summary>
		/// Holds either an error (formula index and message) or the per-formula channel flags and
		/// delegates, never both.
		/// </summary>
		public sealed class Result
		{
			public readonly bool IsError;
			public readonly int Index;
			public readonly string ErrorText;

			private readonly ChannelType[] _channelTypes;
			private readonly FormulaDelegate[] _formulaDelegates;

			public Result(int index, string errorText)
			{
				IsError = true;
				Index = index;
				ErrorText = errorText;
			}

			public Result(ChannelType[] channelTypes, FormulaDelegate[] formulaDelegates)
			{
				_channelTypes = channelTypes;
				_formulaDelegates = formulaDelegates;
			}

			/// <summary>
			/// Only valid for a success result, with formulas in the same order and count as the
			/// compiled values.
			/// </summary>
			public void Apply(IList<Formula> formulas)
			{
				for (int i = 0; i < formulas.Count; i++)
				{
					formulas[i].UsedChannelTypes = _channelTypes[i];
					formulas[i].Execute = _formulaDelegates[i];
				}
			}
		}

		public static Result Compile(IEnumerable<string> formulaValues)
		{
			var inputFormulaList = formulaValues.ToList();

			var usedChannelTypes = new ChannelType[inputFormulaList.Count];
			var delegates = new FormulaDelegate[inputFormulaList.Count];

			var sb = new StringBuilder();
			sb.AppendLine("using System;");
			sb.AppendLine("using System.Runtime.CompilerServices;");
			sb.Append("class Script : ").AppendLine(typeof(IFormulaExecutor).FullName);
			sb.AppendLine("{");

			{
				// Each helper becomes a private static double method of one double argument,
				// emitted before Execute so formulas can call it; e.g. rad(180) evaluates
				// 180*Math.PI/180.
				void AddMethod(string name, string expression)
				{
					sb.AppendLine("[MethodImpl(MethodImplOptions.AggressiveInlining)]");
					sb.Append("private static double ").Append(name).Append("(double x) { return ")
						.Append(expression).AppendLine("; }");
				}

				AddMethod("rad", $"x*{GetMathIdentifier("PI")}/180");
				AddMethod("deg", $"x*180/{GetMathIdentifier("PI")}");
				AddMethod("acot", $"{GetMathIdentifier("PI")}/2-{GetMathIdentifier("Atan")}(x)");
				AddMethod("cot", $"1/{GetMathIdentifier("Tan")}(x)");
			}

			sb.Append("public void ").Append(nameof(IFormulaExecutor.Execute)).AppendLine("(int functionIndex, long[] x, long[] y, long[] z, long[] t, double[] destinationArray, int length, double offset)");
			sb.AppendLine("{");
			sb.AppendLine("switch (functionIndex)");
			sb.AppendLine("{");

			for (var i = 0; i < inputFormulaList.Count; i++)
			{
				sb.Append("#line ").Append(i + 1).AppendLine();
				sb.Append("case ").Append(i).Append(":")
					.Append(" for (int i = 0; i < length; i++) destinationArray[i] = (");

				try
				{
					// Positions x, y and z are scaled by 0.001 and t by 0.000001 before the
					// formula sees them.
					AppendAsCSharpCode(inputFormulaList[i], sb, "(x[i] * 0.001)", "(y[i] * 0.001)", "(z[i] * 0.001)", "(t[i] * 0.000001)", out var channelType);
					usedChannelTypes[i] = channelType;
				}
				catch (Exception ex)
				{
					// A translation error stops at the first failing formula without compiling
					// anything.
					return new Result(i, ex.Message);
				}

				// Closing the parenthesis wraps the whole formula so offset is added to its
				// result, not to its last term.
				sb.AppendLine(") + offset; break;");
			}
			sb.AppendLine("default: throw new ArgumentException(\"Unknown index\", \"functionIndex\");");
			sb.AppendLine("}}}");


			var csc = new CSharpCodeProvider();
			var parameters = new CompilerParameters();
#pragma warning disable CA1416 // Validate platform compatibility
			// The generated class implements IFormulaExecutor, so the assembly defining it must be
			// referenced; CodeBase is a URI and is converted to a file path.
			parameters.ReferencedAssemblies.Add(new Uri(typeof(IFormulaExecutor).Assembly.CodeBase).LocalPath);
#pragma warning restore CA1416 // Validate platform compatibility
			parameters.ReferencedAssemblies.Add("System.Core.dll");
			parameters.ReferencedAssemblies.Add("System.Runtime.dll");
			parameters.GenerateInMemory = true;
			parameters.CompilerOptions = "/optimize";

			var results = csc.CompileAssemblyFromSource(parameters, sb.ToString());

			if (results.Errors.Count > 0)
			{
				// Only the first error is reported; subtracting 1 undoes the #line numbering to
				// give the formula index.
				return new Result(results.Errors[0].Line - 1, results.Errors[0].ErrorText);
			}

			// Script is declared without a namespace, so the plain type name finds it.
			var formulaExecutor = (IFormulaExecutor) Activator.CreateInstance(results.CompiledAssembly.GetType("Script"));

			// Create delegates for the formulas
			for (var i = 0; i < inputFormulaList.Count; i++)
			{
				// A for-loop variable is shared across iterations, so without this copy every
				// delegate would see the final value of i and hit the default case.
				var capturedClone = i;
				delegates[i] = (x, y, z, t, dest, length, offset) => formulaExecutor.Execute(capturedClone, x, y, z, t, dest, length, offset);
			}

			return new Result(usedChannelTypes, delegates);
		}

		private static string GetMathIdentifier(string s)
		{
			// Type.Delimiter is '.', giving names such as "Math.PI".
			return "Math" + Type.Delimiter + s;
		}

		private static void AppendAsCSharpCode(string formula, StringBuilder sb, string x, string y, string z, string t, out ChannelType usedChannelTypes)
		{
			usedChannelTypes = ChannelType.None;

			var tokens = Tokenizer.Tokenize(formula);

			foreach ((Tokenizer.TokenTypeInternal type, string value) in tokens)
			{
				switch (type)
				{
					case Tokenizer.TokenTypeInternal.Call:
						// Function names match regardless of case; an unknown name throws, which
						// Compile turns into an error Result for this formula.
						switch (value.ToLower())
						{
							//mathematical functions
							case "sin":
								sb.Append(GetMathIdentifier(nameof(Math.Sin)));
								break;
							case "cos":
								sb.Append(GetMathIdentifier(nameof(Math.Cos)));
								break;
							case "tan":
								sb.Append(GetMathIdentifier(nameof(Math.Tan)));
								break;
							case "cot":
								// cot has no Math method, so it calls the helper method emitted at
								// the top of the generated class, which divides as a whole term.
								sb.Append("cot");
								break;
							case "rad":
								// rad, deg, acot and cot are the helper methods emitted at the top of
								// the generated class.
								sb.Append("rad");
								break;
							case "log":
								sb.Append(GetMathIdentifier(nameof(Math.Log10)));
								break;
							case "asin":
								sb.Append(GetMathIdentifier(nameof(Math.Asin)));
								break;
							case "acos":
								sb.Append(GetMathIdentifier(nameof(Math.Acos)));
								break;
							case "atan":
								sb.Append(GetMathIdentifier(nameof(Math.Atan)));
								break;
							case "acot":
								sb.Append("acot");
								break;
							case "deg":
								sb.Append("deg");
								break;
							case "ln":
								sb.Append(GetMathIdentifier(nameof(Math.Log)));
								break;
							case "pow":
								sb.Append(GetMathIdentifier(nameof(Math.Pow)));
								break;
							case "sqrt":
								sb.Append(GetMathIdentifier(nameof(Math.Sqrt)));
								break;
							case "abs":
								sb.Append(GetMathIdentifier(nameof(Math.Abs)));
								break;

							default:
								throw new NotSupportedException("Unknow function '" + value + "'");
						}
						sb.Append('(');
						break;

					case Tokenizer.TokenTypeInternal.Identifier:
						// Variable names also ignore case; each position variable sets its channel
						// flag so callers know which channels the formula reads, while time sets
						// none.
						switch (value.ToLower())
						{
							case "pos1":
							case "x":
								sb.Append(x);
								usedChannelTypes |= ChannelType.SensorPosition1;
								break;
							case "pos2":
							case "y":
								sb.Append(y);
								usedChannelTypes |= ChannelType.SensorPosition2;
								break;
							case "pos3":
							case "z":
								sb.Append(z);
								usedChannelTypes |= ChannelType.SensorPosition3;
								break;
							case "time":
							case "t":
								sb.Append(t);
								break;

							//constants
							case "e":
								sb.Append(GetMathIdentifier(nameof(Math.E)));
								break;
							case "pi":
								sb.Append(GetMathIdentifier(nameof(Math.PI)));
								break;
							case "c":
								sb.Append("299792458"); // no math function for this exist, so use fixed value
								break;

							default:
								throw new NotSupportedException("Unknow variable '" + value + "'");
						}
						break;

					default:
						// Numbers, operators and delimiters are copied verbatim, with no
						// separators between tokens.
						sb.Append(value);
						break;
				}
			}
		}
	}
}
