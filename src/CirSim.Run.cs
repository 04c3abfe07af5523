using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Circuit
{
	public partial class CirSim
	{
		const string VecLibPath = "/System/Library/Frameworks/Accelerate.framework/Frameworks/vecLib.framework/vecLib";
		/// <summary>
		/// Sub-iterations allowed for a nonlinear circuit to settle in one time step.
		/// </summary>
		const int MaxSubIterations = 5000;

		/// <summary>
		/// Away from macOS the LAPACK routines declared for vecLib come from the system's
		/// liblapack.so.3.
		/// </summary>
		[ModuleInitializer]
		internal static void RegisterLapackResolver()
		{
			NativeLibrary.SetDllImportResolver(typeof(CirSim).Assembly, (name, assembly, path) =>
			{
				if (name == VecLibPath && !OperatingSystem.IsMacOS())
					return NativeLibrary.Load("liblapack.so.3");
				return IntPtr.Zero;
			});
		}

		/// <summary>
		/// Runs the time steps due in this frame (one when singleFrame), each one solved until the
		/// nonlinear elements agree, and samples the scopes after every step.
		/// </summary>
		private void RunCircuit(bool singleFrame)
		{
			if (elmList.Count == 0 || circuitRowInfo == null)
				return;
			var scopes = GetScopes().ToArray();
			_startMillis = GetCurrentTimeMillis();
			int iterCount = singleFrame ? 1 : KeepInRealTime ? AdjustTimingToKeepInRealTime() : ChooseNumIterations();
			int iter;
			for (iter = 0; iter < iterCount; iter++)
			{
				_listLock.EnterReadLock();
				try
				{
					if (!RunStep())
						return;
				}
				finally
				{
					_listLock.ExitReadLock();
				}
				RunScopes(scopes, 1);
			}
			if (iter > 0)
				_lastWallTimeStep = (GetCurrentTimeMillis() - _startMillis) / 1000.0 / iter;

			double maxCurrent = _maxCurrentSinceAnalysis ?? 0;
			foreach (var ce in nodeList.Elements)
				maxCurrent = Math.Max(maxCurrent, Math.Abs(ce.getCurrent()));
			_maxCurrentSinceAnalysis = maxCurrent;
		}

		/// <summary>
		/// One time step. Each sub-iteration restores the analysed matrix, lets the elements stamp
		/// their present values, solves, and hands node voltages and source currents back. False
		/// after an error was reported.
		/// </summary>
		private bool RunStep()
		{
			foreach (var ce in nodeList.Elements)
				ce.startIteration();

			int n = circuitMatrixSize;
			int subiter;
			for (subiter = 0; subiter < MaxSubIterations; subiter++)
			{
				converged = true;
				subIterations = subiter;
				Array.Copy(_origRightSide, _circuitRightSide, n);
				if (circuitNonLinear)
					Array.Copy(_origMatrix, _circuitMatrix, n * n);
				foreach (var ce in nodeList.Elements)
				{
					// Each element's own verdict is kept for drawing the unconverged ones.
					bool before = converged;
					converged = true;
					ce.doStep();
					ce.IsConverged = converged;
					converged = converged && before;
				}
				if (circuitNonLinear)
				{
					if (converged && subiter > 0)
						break;
					if (!lu_factor(_circuitMatrix, n, _circuitPermute, null))
					{
						ReportError("Singular matrix!", null);
						return false;
					}
				}
				lu_solve(_circuitMatrix, n, _circuitPermute, _circuitRightSide);

				int nodeRows = nodeList.Count - 1;
				for (int j = 0; j != circuitMatrixFullSize; j++)
				{
					var ri = circuitRowInfo[j];
					double res = ri.type == RowInfo.ROW_CONST ? ri.value : _circuitRightSide[ri.mapCol];
					if (double.IsNaN(res) || double.IsInfinity(res))
					{
						ReportError("Singular matrix!", null);
						return false;
					}
					if (j < nodeRows)
					{
						foreach (var link in nodeList[j + 1].links)
							link.elm.setNodeVoltage(link.Post, res);
						_maxVoltageSinceAnalysis = Math.Max(_maxVoltageSinceAnalysis, Math.Abs(res));
					}
					else
					{
						int vs = j - nodeRows;
						voltageSources[vs].setCurrent(vs, res);
					}
				}
				if (!circuitNonLinear)
					break;
			}
			_failedToConverge = subiter == MaxSubIterations;
			return true;
		}

		/// <summary>
		/// LU-factors the n by n row-major matrix a in place, with the row interchanges in ipvt.
		/// LAPACK reads the array as column-major, that is as the transpose, which lu_solve
		/// accounts for. False when the matrix is singular. scaleFactors is not needed here.
		/// </summary>
		private static unsafe bool lu_factor(double[] a, int n, int[] ipvt, double[] scaleFactors)
		{
			if (n == 0)
				return true;
			int m = n, lda = n, info = 0;
			fixed (double* pa = a)
			fixed (int* pp = ipvt)
			{
				dgetrf(&m, &n, pa, &lda, pp, &info);
			}
			return info == 0;
		}

		/// <summary>
		/// Solves a x = b with the factors from lu_factor; x replaces b.
		/// </summary>
		private static unsafe void lu_solve(double[] a, int n, int[] ipvt, double[] b)
		{
			if (n == 0)
				return;
			// The factors are those of the transpose, so the transposed system is solved.
			byte trans = (byte)'T';
			int nrhs = 1, lda = n, ldb = n, info = 0;
			fixed (double* pa = a)
			fixed (int* pp = ipvt)
			fixed (double* pb = b)
			{
				dgetrs(&trans, &n, &nrhs, pa, &lda, pp, pb, &ldb, &info);
			}
		}
	}
}
