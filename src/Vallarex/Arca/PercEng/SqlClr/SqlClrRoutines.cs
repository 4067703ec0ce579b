/*
 * Exposes two expression engines to SQL Server as CLR functions and procedures: the
 * percentage-string engine, used for document-line, document-level and counter-sale formulas, and
 * a separate PFormula engine. Each public entry point checks its selector, and some read
 * configuration through SqlConnectionHelper. Each then hands off to a few private helpers that
 * build a value provider and evaluator for each call. Percentage-string evaluate and validate
 * paths turn every failure into the string "-0.000000", so validation is only a comparison against
 * that sentinel. The normalize procedures always emit two result sets: the normalized text with an
 * error flag, then one row per error.
 */
namespace Vallarex.Arca.PercEng.SqlClr {
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Data.SqlTypes;
	using Microsoft.SqlServer.Server;
	using BLS;
	using BLS.Shared.Extensions;
	using Vallarex.Arca.PercEng.PercStr;
	using Vallarex.Arca.PercEng.SqlCLR.PercStrSymb.Common;
	using Vallarex.Arca.PercEng.Shared;
	using SyntaxErrorException = Vallarex.Arca.PercEng.Shared.SyntaxErrorException;

	public static class SqlClrRoutines {

		/// <summary>
		/// Public evaluation entry: any exception from the target check, parsing or the value
		/// provider is caught and replaced by "-0.000000". Callers therefore cannot tell an
		/// undefined target from a syntax error or a failed lookup. The optional parameters let the
		/// document-level path pass only document, party and agent codes.
		/// </summary>
		public static string PercStrSymbEvaluate(string expression, int target, bool usePromozioni, string cdDO, string cdCF, DateTime? dataPromo = null, string cdAgente1 = null, string cdAgente2 = null, string cdPG = null, string cdAR = null, int? idLSArticolo = null, int? idLSScaglione = null, string cdDOSottoCommessa = null, string sconto = null, string provvigione1 = null, string cdVbCliente = null) {

			try {
				return percStrSymb_Eval(expression, target, usePromozioni, cdDO, cdCF, dataPromo, cdAgente1, cdAgente2, cdPG, cdAR, idLSArticolo, idLSScaglione, cdDOSottoCommessa, sconto, provvigione1, cdVbCliente);
			}
			catch (Exception) {
				return "-0.000000";
			}

		}

		/// <summary>
		/// The target is checked before the blank test, so an undefined target fails even for an
		/// empty expression. For a valid target, a value provider carrying all the context feeds a
		/// PercStrSymb.Evaluator, paired with an Evaluator in the mode that ToMode derives from the
		/// target.
		/// </summary>
		static string percStrSymb_Eval(string expression, int target, bool usePromozioni, string cdDO, string cdCF, DateTime? dataPromo, string cdAgente1, string cdAgente2, string cdPG, string cdAR, int? idLSArticolo, int? idLSScaglione, string cdDOSottoCommessa, string sconto, string provvigione1, string cdVbCliente) {

			// Enum.IsDefined compares the raw int with the declared Target values. Callers pass 0
			// (document level), 1–3 (document line) and 4–5 (counter sale), and any of these that
			// is not declared makes that caller receive only the sentinel.
			if (!Enum.IsDefined(typeof(PercStrSymbValueProvider.Target), target))
				throw new ArgumentOutOfRangeException("target", $"Target {target} non supportato");

			var targetMode = (PercStrSymbValueProvider.Target)target;

			if (string.IsNullOrWhiteSpace(expression))
				return "";

			// The using declaration disposes the provider when the method returns, after Evaluate
			// has produced its string.
			using var valueProvider = new PercStrSymbValueProvider(targetMode, usePromozioni, cdDO, cdCF, dataPromo, cdAgente1, cdAgente2, cdPG, cdAR, idLSArticolo, idLSScaglione, cdDOSottoCommessa, sconto, provvigione1, cdVbCliente);
			var exprComparer   = new Evaluator(targetMode.ToMode());
			var evaluator      = new PercStrSymb.Evaluator(valueProvider, exprComparer);

			return evaluator.Evaluate(expression, true);

		}

		/// <summary>
		/// Normalization needs no document context, so the provider gets only the target and the
		/// promotion flag. The cap of 1000 is returned with the text so the function and procedure
		/// forms enforce the same limit. A null expression returns (null, 1000) without building
		/// anything.
		/// </summary>
		static (string Normalized, int Length) percStrSymbNormalize(string expression, int target, bool usePromozioni) {

			if (!Enum.IsDefined(typeof(PercStrSymbValueProvider.Target), target))
				throw new ArgumentOutOfRangeException(nameof(target), $"Target {target} non supportato");

			var     targetMode = (PercStrSymbValueProvider.Target)target;
			int expressionMaxLength = 1000;

			if (expression == null)
				return (null, expressionMaxLength);

			var     valueProvider = new PercStrSymbValueProvider(targetMode, usePromozioni);
			var     exprComparer  = new Evaluator(targetMode.ToMode());
			var     evaluator     = new PercStrSymb.Evaluator(valueProvider, exprComparer);
			string  normalized    = evaluator.Normalize(expression);

			return (normalized, expressionMaxLength);

		}

		/// <summary>
		/// Function form: a normalized text longer than 1000 characters and any exception both
		/// yield "-0.000000". A null expression yields null, because null?.Length &gt; length is
		/// false. Example: a 1200-character result gives the sentinel; an 800-character result is
		/// returned unchanged.
		/// </summary>
		internal static string PercStrSymbNormalize_FN(string expression, int target, bool usePromozioni) {

			try {
				(string normalized, int length) = percStrSymbNormalize(expression, target, usePromozioni);
				return normalized?.Length > length ? "-0.000000" : normalized; // Impediamo che si possa inserire un'espressione normalizzata troppo lunga.
			}
			catch (Exception) {
				return "-0.000000";
			}

		}

		/// <summary>
		/// Procedure form: problems with the expression never escape as exceptions. It always sends
		/// the normalize result set followed by the error result set, so a caller must consume two
		/// sets in that order.
		/// </summary>
		internal static void PercStrSymbNormalize_SP(string expression, int target, bool usePromozioni) {

			string     normalized = null;
			Exception  error      = null;

			try {

				int length;
				(normalized, length) = percStrSymbNormalize(expression, target, usePromozioni);

				// The tuple is assigned before this throw. For an over-long result the first set
				// therefore carries the full normalized text with HasError = 1, and the error set
				// repeats that text as OffendingToken.
				if (normalized?.Length > length) // Impediamo che si possa inserire un'espressione normalizzata troppo lunga.
					throw new NormalizedExpressionTooLongException(length, normalized);

			}
			catch (Exception ex) {
				error = ex;
			}

			sendNormalizeResultSet(normalized, hasError: error != null);
			sendErrorsResultSet(error);

		}

		/// <summary>
		/// Sends one row with NormalizedExpression (nvarchar 4000) and HasError (bit).
		/// SendResultsStart fixes the schema from the record, and SendResultsEnd must follow the
		/// row.
		/// </summary>
		static void sendNormalizeResultSet(string normalized, bool hasError) {

			SqlDataRecord record = new SqlDataRecord(
				new SqlMetaData("NormalizedExpression", SqlDbType.NVarChar, 4000),
				new SqlMetaData("HasError", SqlDbType.Bit)
			);

			SqlContext.Pipe.SendResultsStart(record);

			// A null normalized value is written as SQL NULL, not as an empty string.
			record.SetSqlString(0, normalized == null ? SqlString.Null : new SqlString(normalized));
			record.SetBoolean(1, hasError);

			SqlContext.Pipe.SendResultsRow(record);

			SqlContext.Pipe.SendResultsEnd();

		}

		/// <summary>
		/// Always opens and closes the error set, even when ex is null, so on success the caller
		/// sees the same five columns with zero rows.
		/// </summary>
		static void sendErrorsResultSet(Exception ex) {

			SqlDataRecord record = new SqlDataRecord(
				new SqlMetaData("ErrorIndex", SqlDbType.Int),
				new SqlMetaData("StartIndex", SqlDbType.Int),
				new SqlMetaData("StopIndex", SqlDbType.Int),
				new SqlMetaData("Message", SqlDbType.NVarChar, 4000),
				new SqlMetaData("OffendingToken", SqlDbType.NVarChar, 4000)
			);

			SqlContext.Pipe.SendResultsStart(record);

			var   synEx = ex as SyntaxErrorException;
			if (synEx != null) {

				// One row per parse error, reusing the same record for each row. ErrorIndex is
				// 1-based: three errors give rows 1, 2 and 3, each with its own start and stop
				// positions.
				for (int i = 0; i < synEx.Errors.Count; i++) {

					ParseError error = synEx.Errors[i];

					record.SetInt32(0, i + 1);
					record.SetInt32(1, error.StartIndex);
					record.SetInt32(2, error.StopIndex);
					record.SetSqlString(3, error.Message == null ? SqlString.Null : new SqlString(error.Message));
					record.SetSqlString(4, error.Text == null ? SqlString.Null : new SqlString(error.Text));

					SqlContext.Pipe.SendResultsRow(record);

				}

			}
			else {

				var   tooLong = ex as NormalizedExpressionTooLongException;
				if (tooLong != null) {

					// For an over-long result, StartIndex and StopIndex both carry the limit
					// (1000), marking where the text passed the cap.
					record.SetInt32(0, 1);
					record.SetInt32(1, tooLong.MaxLength);
					record.SetInt32(2, tooLong.MaxLength);
					record.SetSqlString(3, new SqlString(tooLong.Message));
					record.SetSqlString(4, new SqlString(tooLong.NormalizedExpression));

					SqlContext.Pipe.SendResultsRow(record);

				}
				else 
					if (ex != null) {
						// Any other exception becomes a single row with positions 0 and a NULL
						// offending token.
						record.SetInt32(0, 1);
						record.SetInt32(1, 0);
						record.SetInt32(2, 0);
						record.SetSqlString(3, new SqlString(ex.Message));
						record.SetSqlString(4, SqlString.Null);
						SqlContext.Pipe.SendResultsRow(record);
					}

			}

			SqlContext.Pipe.SendResultsEnd();

		}

		/// <summary>
		/// Validation runs a full evaluation with an empty document code and a null party, so the
		/// provider has no document context. A blank expression returns "", which is not the
		/// sentinel, and so counts as valid.
		/// </summary>
		internal static bool PercStrSymbTryValidate(string expression, int target, bool usePromozioni) {

			return PercStrSymbEvaluate(expression, target, usePromozioni, "", null) != "-0.000000";

		}

		// Valori validi del parametro @tipoFormula:
		private const int TIPO_FORMULA_SCONTO  = 1;
		private const int TIPO_FORMULA_PROVV_1 = 2;
		private const int TIPO_FORMULA_PROVV_2 = 3;

		/// <summary>
		/// Evaluates one document-line formula. A single connection reads the global promotion
		/// preference, the document type's promotion-date rule and the formula column chosen by
		/// tipoFormula. The connection closes before evaluation starts.
		/// </summary>
		[Microsoft.SqlServer.Server.SqlFunction(
			Name                =  "afn_DoRig_ScontoProvv_Evaluate",
			DataAccess          =  DataAccessKind.Read,
		                           IsPrecise           =  true,
		                           IsDeterministic     =  true)]
		[TargetDB(TargetDB.Adb)]
		public static SqlString DoRig_ScontoProvv_Evaluate(
										/*   1 */  int                                  tipoFormula,
											        [SqlFacet(MaxSize=   3)]      string     cdDO,
											        [SqlFacet(MaxSize=   7)]      string     cdCF,
											                                      DateTime?  dataDoc,
											                                      DateTime?  dataConsegna      =  null,
											        [SqlFacet(MaxSize=   3)]      string     cdCFDest          =  null,
											        [SqlFacet(MaxSize=   3)]      string     cdAgente1         =  null,
											        [SqlFacet(MaxSize=   3)]      string     cdAgente2         =  null,
											        [SqlFacet(MaxSize=   4)]      string     cdPG              =  null,
											        [SqlFacet(MaxSize=   7)]      string     cdLS_1            =  null, 
											        [SqlFacet(MaxSize=   7)]      string     cdLS_2            =  null,
											        [SqlFacet(MaxSize=   3)]      string     cdVL              =  null,
											        [SqlFacet(Precision=18, Scale=6)]  decimal?  cambio       =  null,
											        [SqlFacet(MaxSize=  20)]      string     cdAR              =  null,
											        [SqlFacet(Precision=18, Scale=8)]  decimal?  quantita      =  null,
											        [SqlFacet(MaxSize=   3)]      string     cdARMisura        =  null, 
											        [SqlFacet(Precision=18, Scale=8)]  decimal?  fattoreToUm1  =  null,
											        [SqlFacet(Precision=18, Scale=8)]  decimal?  prezzo        =  null,
											        [SqlFacet(Precision=18, Scale=8)]  decimal?  prezzoAddizionale=null,
											                                      int?       idLSArticolo      =  null,
											                                      int?       idLSScaglione     =  null,
											        [SqlFacet(MaxSize=  20)]      string     cdDOSottoCommessa =  null,
											        [SqlFacet(MaxSize=  20)]      string     sconto            =  null,
											        [SqlFacet(MaxSize=  20)]      string     provvigione1      =  null
		) {

			// This check throws outside any try, so an out-of-range tipoFormula surfaces as a SQL
			// error rather than the sentinel. The accepted values 1–3 are also passed on unchanged
			// as the evaluator's Target.
			if (tipoFormula < TIPO_FORMULA_SCONTO || tipoFormula > TIPO_FORMULA_PROVV_2)
				throw new ArgumentOutOfRangeException(nameof(tipoFormula), $"Valore non valido per il parametro {nameof(tipoFormula)}: {tipoFormula}. Valori validi: 1=Sconto, 2=Provvigione1, 3=Provvigione2");

			bool       usePromozioni;
			DateTime?  dataPromo;
			string     formula;

			using (SqlConnection conn = SqlConnectionHelper.CreateAndOpenSqlConnection()) {

				// Promotions are enabled globally when bit 30 of Preferenza.Promozioni is set; the
				// query returns that as a bit, 1 or 0.
				usePromozioni  =
				        conn.ExecScalar<bool>(@"Select Convert(Bit, Case When Promozioni & Power(2, 30) = 0 Then 0 Else 1 End) From Preferenza")
				        ;

				// When the document type's PromozioniADataConsegna flag is true, the promotion
				// date is the delivery date, or the document date if delivery is null. Otherwise
				// it is the document date. Example: flag true, dataConsegna null, dataDoc set →
				// dataDoc.
				dataPromo      =
				        conn.ExecScalar<bool>($@"Select PromozioniADataConsegna From Do Where Cd_Do = {cdDO.ToSqlLiteral()}") ? dataConsegna ?? dataDoc : dataDoc
				        ;

				// The CASE picks the column from tipoFormula, reading the document type row: 1
				// reads ScontoRiga, 2 reads ProvvigioneRiga_1, 3 reads ProvvigioneRiga_2.
				formula        =
				        conn.ExecScalar<string>($@"Select Case {tipoFormula} When {TIPO_FORMULA_SCONTO} Then ScontoRiga When {TIPO_FORMULA_PROVV_1} Then ProvvigioneRiga_1 When {TIPO_FORMULA_PROVV_2} Then ProvvigioneRiga_2 End From Do Where Cd_Do = {cdDO.ToSqlLiteral()}")
				        ;

			}

			// Promotions also apply whenever a party code is present and does not start with "F".
			// Examples: "C001" gives true whatever the preference. "F001" or null leaves the
			// preference to decide, because null?.StartsWith yields null and null == false is
			// false.
			bool    useUsePromozioni = usePromozioni || cdCF?.StartsWith("F") == false;

			// A blank formula on the document type yields "" without evaluating anything.
			return formula.IsNullOrWhiteSpace() ? "" : PercStrSymbEvaluate(formula, tipoFormula, useUsePromozioni, cdDO, cdCF, dataPromo, cdAgente1, cdAgente2, cdPG, cdAR, idLSArticolo, idLSScaglione, cdDOSottoCommessa, sconto, provvigione1);

		}

		/// <summary>
		/// Normalization touches no tables, so this function declares no data access. Promotions
		/// are off, and the range check below throws before normalization starts.
		/// </summary>
		[Microsoft.SqlServer.Server.SqlFunction(
			Name                =  "afn_DoRig_ScontoProvv_Normalize",
										                                          IsPrecise        =  true,
										                                          IsDeterministic  =  true
		)]
		[TargetDB(TargetDB.Adb)]
		public static string DoRig_ScontoProvv_Normalize(
										/*   1 */  [SqlFacet(MaxSize=4000)]  string  expression,
										/*   2 */                           int     tipoFormula
		) {

			if (tipoFormula < TIPO_FORMULA_SCONTO || tipoFormula > TIPO_FORMULA_PROVV_2)
				throw new ArgumentOutOfRangeException(nameof(tipoFormula), $"Valore non valido per il parametro {nameof(tipoFormula)}: {tipoFormula}. Valori validi: 1=Sconto, 2=Provvigione1, 3=Provvigione2");

			return PercStrSymbNormalize_FN(expression, tipoFormula, false);

		}

		/// <summary>
		/// Returns false for any evaluation failure. The range check, though, throws rather than
		/// returning false. Promotions are off during validation.
		/// </summary>
		[Microsoft.SqlServer.Server.SqlFunction(
			Name                =  "afn_DoRig_ScontoProvv_Validate",
			DataAccess          =  DataAccessKind.Read,
		                           IsPrecise        =  true,
		                           IsDeterministic  =  true
		)]
		[TargetDB(TargetDB.Adb)]
		public static bool DoRig_ScontoProvv_Validate(
										/*   1 */  string  expression,
										/*   2 */  int     tipoFormula
		) {

			if (tipoFormula < TIPO_FORMULA_SCONTO || tipoFormula > TIPO_FORMULA_PROVV_2)
				throw new ArgumentOutOfRangeException(nameof(tipoFormula), $"Valore non valido per il parametro {nameof(tipoFormula)}: {tipoFormula}. Valori validi: 1=Sconto, 2=Provvigione1, 3=Provvigione2");

			return PercStrSymbTryValidate(expression, tipoFormula, false);

		}

		/// <summary>
		/// Procedure form for document-line formulas: after the same range check, it sends the two
		/// result sets produced by the shared normalize procedure.
		/// </summary>
		[Microsoft.SqlServer.Server.SqlProcedure(
			Name = "asp_DoRig_ScontoProvv_Normalize"
		)]
		[TargetDB(TargetDB.Adb)]
		public static void DoRig_ScontoProvv_Normalize_SP(
										/*   1 */  [SqlFacet(MaxSize=4000)]      string  expression,
										/*   2 */                                int     tipoFormula
		) {

			if (tipoFormula < TIPO_FORMULA_SCONTO || tipoFormula > TIPO_FORMULA_PROVV_2)
				throw new ArgumentOutOfRangeException(nameof(tipoFormula), $"Valore non valido per il parametro {nameof(tipoFormula)}: {tipoFormula}. Valori validi: 1=Sconto, 2=Provvigione1, 3=Provvigione2");

			PercStrSymbNormalize_SP(expression, tipoFormula, false);

		}

		/// <summary>
		/// Evaluates the document-level formula held in the document type's ScontoCassa column,
		/// with target 0, promotions off and no promotion date. A blank column yields "".
		/// </summary>
		[Microsoft.SqlServer.Server.SqlFunction(
			Name                =  "afn_DoTes_Sconto_Evaluate",
			DataAccess          =  DataAccessKind.Read,
		                           IsPrecise        =  true,
		                           IsDeterministic  =  true
		)]
		[TargetDB(TargetDB.Adb)]
		public static SqlString DoTes_Sconto_Evaluate(
										/*   1 */  [SqlFacet(MaxSize=3)]  string  cdDO,
										/*   2 */  [SqlFacet(MaxSize=7)]  string  cdCF,
										/*   3 */  [SqlFacet(MaxSize=3)]  string  cdCFDest          =  null,
										/*   4 */  [SqlFacet(MaxSize=3)]  string  cdAgente1         =  null,
										/*   5 */  [SqlFacet(MaxSize=3)]  string  cdAgente2         =  null,
										/*   6 */  [SqlFacet(MaxSize=4)]  string  cdPG              =  null
		) {

			string sconto;

			using (SqlConnection conn = SqlConnectionHelper.CreateAndOpenSqlConnection()) {
				sconto = conn.ExecScalar<string>("Select ScontoCassa From Do Where Cd_Do = " + cdDO.ToSqlLiteral());
			}

			return !string.IsNullOrWhiteSpace(sconto) ? PercStrSymbEvaluate(sconto, 0, false, cdDO, cdCF, null, cdAgente1, cdAgente2, cdPG) : "";

		}

		/// <summary>
		/// Normalizes a document-level formula with the fixed target 0, so no range check is
		/// needed.
		/// </summary>
		[Microsoft.SqlServer.Server.SqlFunction(
			Name            =  "afn_DoTes_Sconto_Normalize",
										                      IsPrecise        =  true,
										                      IsDeterministic  =  true
		)]
		[TargetDB(TargetDB.Adb)]
		public static string DoTes_Sconto_Normalize(
										/*   1 */  [SqlFacet(MaxSize=4000)]  string  expression
		) {

			return PercStrSymbNormalize_FN(expression, 0, false);

		}

		[Microsoft.SqlServer.Server.SqlFunction(
			Name                =  "afn_DoTes_Sconto_Validate",
			DataAccess          =  DataAccessKind.Read,
		                           IsPrecise        =  true,
		                           IsDeterministic  =  true
		)]
		[TargetDB(TargetDB.Adb)]
		public static bool DoTes_Sconto_Validate(
										/*   1 */  string  expression
		) {
			// Uses target 0 with promotions off, matching the document-level evaluation.
			return PercStrSymbTryValidate(expression, 0, false);
		}

		[Microsoft.SqlServer.Server.SqlProcedure(
			Name = "asp_DoTes_Sconto_Normalize"
		)]
		[TargetDB(TargetDB.Adb)]
		public static void DoTes_Sconto_Normalize_SP(
										/*   1 */  [SqlFacet(MaxSize=4000)]      string  expression
		) {
			PercStrSymbNormalize_SP(expression, 0, false);
		}

		/// <summary>
		/// Holds the configuration read from VBConfigurazione and, depending on TipoVal, the party,
		/// the two list codes and the formula used by the VBSconR evaluation.
		/// </summary>
		class VbConfig {
			public int     TipoVal;
			public string  CdCF;
			public string  CdLS1;
			public string  CdLS2;
			public string  Formula;

			/// <summary>
			/// Fills and returns this instance, so the call can be chained after construction.
			/// TipoVal 1 uses the configuration's own Cd_LS and ScontoRiga and sets no party. Any
			/// other value resolves a party, reads that party's lists from CF and takes the formula
			/// from VBCausale. A missing causale code leaves Formula null.
			/// </summary>
			public VbConfig Load(string cdVBCliente, string cdVBCausale) {

				using (SqlConnection conn = SqlConnectionHelper.CreateAndOpenSqlConnection()) {

					// The short TipoVal column is widened to int on assignment.
					var cfg = conn.ExecTuple<short, string, string, string>("Select TipoVal, Cd_LS, Cd_CF, ScontoRiga From VBConfigurazione");

					this.TipoVal = cfg.Item1;

					if (this.TipoVal == 1) {
						this.CdCF   = null;
						this.CdLS1  = cfg.Item2;
						this.CdLS2  = null;
						this.Formula = cfg.Item4;
					}
					else {
						// The party is looked up on VBCliente only when TipoVal is 3 and a client
						// code is given. A missing row or a null Cd_CF falls back to the
						// configuration's Cd_CF. Example: TipoVal 2 always uses the configuration
						// party.
						this.CdCF   = (cfg.Item1 != 3 || cdVBCliente.IsNullOrEmpty()) ? cfg.Item3 : conn.ExecScalar<string>("Select Cd_CF From VBCliente Where Cd_VBCliente = " + cdVBCliente.ToSqlLiteral()) ?? cfg.Item3;
						// With no party, both list codes stay null, which later makes the caller
						// skip the scale lookup.
						var details = this.CdCF.IsNullOrEmpty() ? null : conn.ExecTuple<string, string>("Select Cd_LS_1, Cd_LS_2 From CF Where Cd_CF = " + this.CdCF.ToSqlLiteral());
						this.CdLS1   = details?.Item1;
						this.CdLS2   = details?.Item2;
						this.Formula = cdVBCausale.IsNullOrEmpty() ? null : conn.ExecScalar<string>("Select ScontoRiga From VBCausale Where Cd_VBCausale = " + cdVBCausale.ToSqlLiteral());
					}

					return this;

				}

			}

		}

		/// <summary>
		/// Carries the article-list and scale ids passed to the evaluator. The parameterless
		/// constructor leaves both null, for when no list code is configured.
		/// </summary>
		class ScaglioniIds {

			public int?  Id_LSArticolo,
			             Id_LSScaglione;

			public ScaglioniIds() { }

			public ScaglioniIds(string cdLS1, string cdLS2, string cdAR, DateTime data, decimal? quantita, string cdCF) {

				const string PATTERN = "Select Id_LSArticolo, Id_LSScaglione From DoRig_Defaults_PrezzoLS(@cdLS, {0}, {1}, {2}, {3});";
				Tuple<int?, int?> tuple = null;

				using (SqlConnection conn = SqlConnectionHelper.CreateAndOpenSqlConnection()) {
					if (!cdLS1.IsNullOrEmpty()) tuple = conn.ExecTuple<int?, int?>(string.Format(PATTERN, cdAR.ToSqlLiteral(), data.ToSqlLiteral(), quantita.ToSqlLiteral(), cdCF.ToSqlLiteral()), cdLS1.ToSqlParameter("cdLS"));
					if (!cdLS2.IsNullOrEmpty() && tuple  == null) tuple = conn.ExecTuple<int?, int?>(string.Format(PATTERN, cdAR.ToSqlLiteral(), data.ToSqlLiteral(), quantita.ToSqlLiteral(), cdCF.ToSqlLiteral()), cdLS2.ToSqlParameter("cdLS"));
					this.Id_LSArticolo    = tuple?.Item1;
					this.Id_LSScaglione   = tuple?.Item2;
				}

			}

		}

		/// <summary>
		/// Evaluates a counter-sale line formula. It loads the configuration and returns "" when no
		/// formula is found. Otherwise it resolves the list ids and evaluates with promotions on,
		/// an empty document code and the given date as the promotion date.
		/// </summary>
		[Microsoft.SqlServer.Server.SqlFunction(
			Name               =  "afn_VBSconR_Sconto_Evaluate",
			SystemDataAccess   =  SystemDataAccessKind.Read,
			DataAccess         =  DataAccessKind.Read,
		                          IsPrecise          = true,
		                          IsDeterministic    = true
		)]
		[TargetDB(TargetDB.Adb)]
		public static SqlString VBSconR_Sconto_Evaluate(
										/*   1 */  [SqlFacet(MaxSize=   3)]      string     cdVBCausale,
										/*   2 */  [SqlFacet(MaxSize=  20)]      string     cdVbCliente,
										/*   3 */                                DateTime   data,
										/*   4 */  [SqlFacet(MaxSize=  20)]      string     cdAR             = null,
										/*   5 */  [SqlFacet(Precision=18, Scale=8)]  decimal?  quantita     = null,
										/*   6 */  [SqlFacet(MaxSize=   3)]      string     cdARMisura       = null, 
										/*   7 */  [SqlFacet(Precision=18, Scale=8)]  decimal?  fattoreToUm1 = null,
										/*   8 */  [SqlFacet(MaxSize=  20)]      string     sconto           = null
		) {

			var    cfg            = new VbConfig().Load(cdVbCliente, cdVBCausale);

			if (cfg.Formula.IsNullOrEmpty())
				return "";

			// The scale lookup is skipped only when both list codes are empty; one configured list
			// is enough to run it.
			var    ids            = cfg.CdLS1.IsNullOrEmpty() && cfg.CdLS2.IsNullOrEmpty() ? new ScaglioniIds() : new ScaglioniIds(cfg.CdLS1, cfg.CdLS2, cdAR, data, quantita, cfg.CdCF);

			// TipoVal 1 selects the Base target and every other value the Advanced one. A null
			// party is passed as "".
			return 
				PercStrSymbEvaluate(cfg.Formula, cfg.TipoVal == 1 ? (int)PercStrSymbValueProvider.Target.SconRig_VenditeAlBancoBase : (int)PercStrSymbValueProvider.Target.SconRig_VenditeAlBancoAdvanced, true, "", cfg.CdCF ?? "", data, null, null, null, cdAR, ids.Id_LSArticolo, ids.Id_LSScaglione, null, null, null, cdVbCliente);

		}

		[Microsoft.SqlServer.Server.SqlFunction(
			Name            =  "afn_VBSconR_Sconto_Normalize",
										                         IsPrecise = true,
										                         IsDeterministic = true
		)]
		[TargetDB(TargetDB.Adb)]
		public static string VBSconR_Sconto_Normalize(
										/*   1 */  [SqlFacet(MaxSize=4000)] string expression,
										/*   2 */                          int    target
		) {

			// The public target 1 or 2 is shifted by 3 before it reaches the engine, so 1 becomes
			// 4 and 2 becomes 5. Promotions are on, unlike in the document paths.
			if (target < 1 || target > 2)
				throw new ArgumentOutOfRangeException(nameof(target), $"Valore non valido per il parametro {nameof(target)}: {target}. Valori validi: 1=VenditeAlBancoBase, 2=VenditeAlBancoAdvanced");

			return PercStrSymbNormalize_FN(expression, target + 3, true);

		}

		[Microsoft.SqlServer.Server.SqlFunction(
			Name                  =  "afn_VBSconR_Sconto_Validate",
			DataAccess            =  DataAccessKind.Read,
		                             IsPrecise          = true,
		                             IsDeterministic    = true
		)]
		[TargetDB(TargetDB.Adb)]
		public static bool VBSconR_Sconto_Validate(
										/*   1 */  string  expression,
										/*   2 */  int     target
		) {

			if (target < 1 || target > 2)
				throw new ArgumentOutOfRangeException(nameof(target), $"Valore non valido per il parametro {nameof(target)}: {target}. Valori validi: 1=VenditeAlBancoBase, 2=VenditeAlBancoAdvanced");

			// Same 1–2 range and +3 shift as the normalize function. Any evaluation failure
			// returns false.
			return PercStrSymbTryValidate(expression, target + 3, true);
		}

		[Microsoft.SqlServer.Server.SqlProcedure(
			Name = "asp_VBSconR_Sconto_Normalize"
		)]
		[TargetDB(TargetDB.Adb)]
		public static void VBSconR_Sconto_Normalize_SP(
										/*   1 */  [SqlFacet(MaxSize=4000)]      string  expression,
										/*   2 */                                int     target
		) {

			if (target < 1 || target > 2)
				throw new ArgumentOutOfRangeException(nameof(target), $"Valore non valido per il parametro {nameof(target)}: {target}. Valori validi: 1=VenditeAlBancoBase, 2=VenditeAlBancoAdvanced");

			// Procedure form with the same shift. The range check above throws instead of emitting
			// result sets.
			PercStrSymbNormalize_SP(expression, target + 3, true);

		}

		/// <summary>
		/// Per-mode evaluators created once for the class and reused by every call to the generic
		/// functions. evaluator1 has the same mode as evaluatorSconto and is used only for
		/// normalization.
		/// </summary>
		static readonly Evaluator 
				evaluatorSconto               = new Evaluator(Evaluator.Mode.CumulativeDecrement),
				evaluatorProvvigione          = new Evaluator(Evaluator.Mode.NormalArithmetic),
				evaluatorCumulativeIncrement  = new Evaluator(Evaluator.Mode.CumulativeIncrement),
				evaluator1                    = new Evaluator(Evaluator.Mode.CumulativeDecrement);

		/// <summary>
		/// Generic evaluation with no value provider. The int mode is cast to Evaluator.Mode, and
		/// only the three modes that have a shared instance are accepted. There is no catch, unlike
		/// the other percentage-string evaluate paths, so syntax errors and an unsupported mode
		/// reach SQL as errors.
		/// </summary>
		[Microsoft.SqlServer.Server.SqlFunction(
			Name =  "afn_PercStrEvaluate_clr",
		                IsPrecise           =  true,
		                IsDeterministic     =  true)]
		[TargetDB(TargetDB.Adb)]
		[return: SqlFacet(Precision = 18, Scale = 8)]
		public static decimal PercStr_Evaluate(
			[SqlFacet(MaxSize = 4000)] 
			string expression, 
			int mode
			) {

			var evaluatorMode = (Evaluator.Mode)mode;

			var evaluator =
				evaluatorMode == Evaluator.Mode.CumulativeDecrement   ? evaluatorSconto                 :
				evaluatorMode == Evaluator.Mode.NormalArithmetic      ? evaluatorProvvigione            :
				evaluatorMode == Evaluator.Mode.CumulativeIncrement   ? evaluatorCumulativeIncrement    :
				throw new ArgumentOutOfRangeException(nameof(mode), $"Unsupported mode: {mode}")
				;

			// A null expression is evaluated as "".
			return evaluator.Evaluate(expression ?? "", true);

		}

		[Microsoft.SqlServer.Server.SqlFunction(
			Name                =  "afn_PercStrNormalize_clr",
										                          IsPrecise        = true,
										                          IsDeterministic  = true
			                                                      )]
		[TargetDB(TargetDB.Adb)]
		public static string PercStr_Normalize([SqlFacet(MaxSize=4000)] string expression) {

			// Always normalizes with the decrement-mode instance, whatever mode will later
			// evaluate the expression. Null is treated as "".
			return evaluator1.Normalize(expression ?? "");

		}

		// ====================================================================================================================================================================

		[Microsoft.SqlServer.Server.SqlFunction(
			Name = "afn_PFormula_Evaluate",
			IsPrecise = true,
			IsDeterministic = true
		)]
		[TargetDB(TargetDB.Adb)]
		[return: SqlFacet(Precision = 18, Scale = 8)]
		public static decimal PFormula_Evaluate(
			[SqlFacet(MaxSize=4000)]                     string   expression,
			[SqlFacet(Precision = 18, Scale = 8)]         decimal  initialValue
		) {
			// Any exception yields 1.0 instead, whatever initialValue was.
			return PFormulaEvaluate_FN(expression, initialValue); // <-- per una espressione vuota la funzione ritorna 'initialValue'.
		}

		[Microsoft.SqlServer.Server.SqlFunction(
			Name                = "afn_PFormula_Normalize",
		                            IsPrecise       = true,
		                            IsDeterministic = true
			)]
		[TargetDB(TargetDB.Adb)]
		public static string PFormula_Normalize([SqlFacet(MaxSize=4000)] string expression) {
			// Returns "" on any failure and null for a null expression, so the function form
			// cannot report why normalization failed.
			return PFormulaNormalize_FN(expression);
		}

		[Microsoft.SqlServer.Server.SqlFunction(
			Name                = "afn_PFormula_Validate",
		                            IsPrecise       = true,
		                            IsDeterministic = true
			)]
		[TargetDB(TargetDB.Adb)]
		public static bool PFormula_Validate(
			[SqlFacet(MaxSize=4000)]                     string   expression,
			[SqlFacet(Precision = 18, Scale = 8)]         decimal  initialValue
		) {
			// An expression is valid when evaluating it with the given initial value throws
			// nothing. A blank expression is always valid.
			return PFormulaTryValidate(expression, initialValue);
		}

		[Microsoft.SqlServer.Server.SqlProcedure(
			Name = "asp_PFormula_Normalize"
		)]
		[TargetDB(TargetDB.Adb)]
		public static void PFormula_Normalize_SP([SqlFacet(MaxSize = 4000)] string expression) {
			// No length cap applies here, unlike the percentage-string procedure, so HasError is
			// set only by an exception.
			PFormulaNormalize_SP(expression);
		}

		#region PFormula normalize/evaluate/validate

		internal static decimal PFormulaEvaluate_FN(string expression, decimal initialValue) {
			// No SQL. Le eccezioni vengono nascoste automaticamente.
			try {
				return pFormulaEvaluate(expression, initialValue);
			}
			catch (Exception) {
				return 1.0m;
			}
		}

		/// <summary>
		/// A blank input returns initialValue unchanged. Otherwise a new PFormula evaluator applies
		/// the expression to initialValue, and its out value is discarded.
		/// </summary>
		static decimal pFormulaEvaluate(string expression, decimal initialValue) {

			if (string.IsNullOrWhiteSpace(expression))
				return initialValue;

			var evaluator = new Vallarex.Arca.PercEng.PFormula.Evaluator();
			return evaluator.Evaluate(expression, initialValue, out var _);

		}

		
		static string pFormulaNormalize(string expression) {
			if (expression == null) return null;
			var evaluator = new Vallarex.Arca.PercEng.PFormula.Evaluator();
			// The space character is passed as Normalize's second argument.
			return evaluator.Normalize(expression, ' ');
		}

		internal static string PFormulaNormalize_FN(string expression) {
			// No SQL. Le eccezioni vengono nascoste automaticamente.
			try {
				return pFormulaNormalize(expression);
			}
			catch (Exception) {
				return "";
			}
		}

		/// <summary>
		/// Same two-result-set contract as the percentage-string procedure. When an exception
		/// occurs, normalized stays null, so NormalizedExpression is NULL and HasError is 1.
		/// </summary>
		internal static void PFormulaNormalize_SP(string expression) {

			// Raccogli result in variabili, nessun SqlContext.Pipe qui.
			string normalized = null;
			Exception error = null;

			try {
				normalized = pFormulaNormalize(expression);
			}
			catch (Exception ex) {
				error = ex;
			}

			sendPFormulaNormalizeResultSet(normalized, error != null);
			sendPFormulaErrorsResultSet(error);

		}

		static void sendPFormulaNormalizeResultSet(string normalized, bool hasError) {

			// una record per il risultato normal
			var record1 = new SqlDataRecord(
				new SqlMetaData("NormalizedExpression", SqlDbType.NVarChar, 4000),
				new SqlMetaData("HasError", SqlDbType.Bit)
			);

			SqlContext.Pipe.SendResultsStart(record1);

			record1.SetSqlString(0, normalized == null ? SqlString.Null : new SqlString(normalized));
			record1.SetBoolean(1, hasError);

			SqlContext.Pipe.SendResultsRow(record1);

			SqlContext.Pipe.SendResultsEnd();

		}

		static void sendPFormulaErrorsResultSet(Exception ex) {

			// una record per gli errori 

			var record2 = new SqlDataRecord(
				new SqlMetaData("ErrorIndex", SqlDbType.Int),
				new SqlMetaData("StartIndex", SqlDbType.Int),
				new SqlMetaData("StopIndex", SqlDbType.Int),
				new SqlMetaData("Message", SqlDbType.NVarChar, 4000),
				new SqlMetaData("OffendingToken", SqlDbType.NVarChar, 4000)
			);

			SqlContext.Pipe.SendResultsStart(record2);

			// A null ex matches no case, so the set closes with no rows. The SyntaxErrorException
			// case must stay before the general one, because the Exception pattern would also
			// match it.
			switch (ex) {
				case SyntaxErrorException synEx:

					for (int i = 0; i < synEx.Errors.Count; i++) {

						ParseError error = synEx.Errors[i];

						// The record is reused for every parse error, with a 1-based ErrorIndex as
						// in the percentage-string error set.
						record2.SetInt32(0, i + 1);
						record2.SetInt32(1, error.StartIndex);
						record2.SetInt32(2, error.StopIndex);
						record2.SetSqlString(3, error.Message == null ? SqlString.Null : new SqlString(error.Message));
						record2.SetSqlString(4, error.Text == null ? SqlString.Null : new SqlString(error.Text));

						SqlContext.Pipe.SendResultsRow(record2);

					}

					break;

				case Exception e:
					record2.SetInt32(0, 1);
					record2.SetInt32(1, 0);
					record2.SetInt32(2, 0);
					record2.SetSqlString(3, new SqlString(e.Message));
					record2.SetSqlString(4, SqlString.Null);

					SqlContext.Pipe.SendResultsRow(record2);

					break;

			}

			SqlContext.Pipe.SendResultsEnd();

		}

		/// <summary>
		/// initialValue defaults to 0 for callers that only need a syntax check. The expression is
		/// evaluated and the result discarded; only whether it throws matters.
		/// </summary>
		internal static bool PFormulaTryValidate(string expression, decimal initialValue = 0) {
			try {
				pFormulaEvaluate(expression, initialValue);
				return true;
			}
			catch (Exception) {
				return false;
			}
		}

		#endregion

	} // SqlClrRoutines class

}
