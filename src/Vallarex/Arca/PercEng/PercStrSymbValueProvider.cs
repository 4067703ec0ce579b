/*
 * Supplies string values for named variables through IValueProvider, reading a column chosen by
 * the Target from customer, item, payment, document, agent, price list, job and promotion tables.
 * The constructor only stores the input codes and registers one deferred lambda per VarNames
 * member in the values dictionary. No query runs until GetValue or DumpAllValues reads an entry.
 * Entries for group, class, price list and job levels first force a parent entry, and that
 * parent's lookup fills the Cd_* properties they use as keys. IsVarValid limits which names each
 * Target may read, and Dispose closes the shared connection only if some lookup opened it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using Vallarex.Arca.BLS.PercEng;
using Vallarex.Arca.PercEng.Interfaces;
using Interfaces = Vallarex.Arca.PercEng.Interfaces;
using Vallarex.Arca.BLS.Shared.Extensions;

namespace Vallarex.Arca.PercEng
{

	/// <summary>
	/// Each instance is bound to one evaluation context. The constructor fixes the codes, the date
	/// and the column, and the lazily computed values then belong to that instance. The class holds
	/// a database connection once a lookup has run, so callers should dispose it when done.
	/// </summary>
	public class PercStrSymbValueProvider : IValueProvider, IDisposable
	{

		#region Supporto: Enum VarNames

		/// <summary>
		/// Selects which column every query reads, through ToColName in the constructor, and which
		/// variable names GetValue accepts, through IsVarValid.
		/// </summary>
		public enum Target
		{
			/// <summary>
			/// In IsVarValid this target is the most restricted: it may read only the
			/// customer-level, agent, payment and document names listed in validVars4ScontoCassa.
			/// </summary>
			TestaSconto,
			RigaSconto,
			RigaProvvigione1,
			RigaProvvigione2,
			SconRig_VenditeAlBancoBase,
			SconRig_VenditeAlBancoAdvanced
		}


		/// <summary>
		/// Each member is both a key of the values dictionary and a name callers pass to GetValue.
		/// DumpAllValues walks them in this declaration order.
		/// </summary>
		private enum VarNames
		{
			Cliente,
			ClienteFamiglia,
			ClienteGruppo,
			ClienteSottoGruppo,
			ClienteCategoria,
			ClienteClasse,
			ClienteSottoClasse,

			Articolo,
			ArticoloFamiglia,
			ArticoloGruppo,
			ArticoloSottoGruppo,
			ArticoloCategoria,
			ArticoloClasse,
			ArticoloSottoClasse,

			Pagamento,

			Documento,
			Agente1,
			Agente2,

			Listino,
			ListinoRevisione,
			ListinoArticolo,
			ListinoScaglione,

			Commessa,
			SottoCommessa,

			/// <summary>
			/// Sconto and Provvigione1 are not looked up in the database. They return the trimmed
			/// strings passed to the constructor, and IsVarValid hides them from some targets.
			/// </summary>
			Sconto,

			Provvigione1,
			
			/// <summary>
			/// The paired names from here down read promotion tables keyed by a combination of
			/// criteria. They yield an empty string whenever the instance was built with
			/// usePromozioni false.
			/// </summary>
			Cliente_ArticoloFamiglia,
			Cliente_ArticoloGruppo,
			Cliente_ArticoloSottogruppo,

			Agente1_ArticoloFamiglia,
			Agente1_ArticoloGruppo,
			Agente1_ArticoloSottogruppo,

			Agente2_ArticoloFamiglia,
			Agente2_ArticoloGruppo,
			Agente2_ArticoloSottogruppo,

			/// <summary>
			/// The "Tutti" variants match promotion rows whose customer-side columns are all null,
			/// so the rule applies regardless of customer.
			/// </summary>
			Articolo_ClienteTutti,
			Articolo_Cliente,
			Articolo_ClienteFamiglia,
			Articolo_ClienteGruppo,
			Articolo_ClienteSottogruppo,

			ArticoloFamiglia_ClienteTutti,
			ArticoloFamiglia_ClienteFamiglia,
			ArticoloFamiglia_ClienteGruppo,
			ArticoloFamiglia_ClienteSottogruppo,

			ArticoloGruppo_ClienteTutti,
			ArticoloGruppo_ClienteFamiglia,
			ArticoloGruppo_ClienteGruppo,
			ArticoloGruppo_ClienteSottogruppo,

			ArticoloSottogruppo_ClienteTutti,
			ArticoloSottogruppo_ClienteFamiglia,
			ArticoloSottogruppo_ClienteGruppo,
			ArticoloSottogruppo_ClienteSottogruppo,
		}

		#endregion Supporto: Enum VarNames

		#region Membri

		/// <summary>
		/// Maps every VarNames member to its deferred computation. All entries are added in the
		/// constructor before any is read, so a lambda may refer to an entry registered later in
		/// the code, such as Listino reading ListinoRevisione.
		/// </summary>
		private readonly Dictionary<VarNames, SimpleLazy<string>> values;
		/// <summary>
		/// Allow-list used by IsVarValid for Target.TestaSconto. These eleven names are the ones
		/// that need no item, price list or job codes.
		/// </summary>
		private readonly VarNames[] validVars4ScontoCassa = new VarNames[] { VarNames.Cliente, VarNames.ClienteFamiglia, VarNames.ClienteGruppo, VarNames.ClienteSottoGruppo, VarNames.ClienteCategoria, VarNames.ClienteClasse, VarNames.ClienteSottoClasse, VarNames.Agente1, VarNames.Agente2, VarNames.Pagamento, VarNames.Documento };
		/// <summary>
		/// The connection opens on the first query, so a provider whose requested variables need no
		/// lookup never opens one. Dispose closes it.
		/// </summary>
		private readonly SimpleLazy<SqlConnection> sqlConn = new SimpleLazy<SqlConnection>(() => BLS.Shared.Extensions.SqlConnectionHelper.CreateAndOpenSqlConnection());


		/// <summary>
		/// Column name, derived from the Target, that is spliced into the Select list of every
		/// query. Each table read here is expected to have a column with that name.
		/// </summary>
		private readonly string colName;
		/// <summary>
		/// Gate for all promotion-table variables. When false they return an empty string before
		/// any query or parent lookup runs.
		/// </summary>
		private readonly bool usePromo;

		#endregion Membri

		#region Proprietà

		/// <summary>
		/// Public readonly field rather than a property. It is set once in the constructor and
		/// consulted by IsVarValid on every GetValue, ProperCase and DumpAllValues call.
		/// </summary>
		public readonly Target EvalMode;
		public string Cd_DO { get; }
		public string Cd_CF { get; }
		/// <summary>
		/// Reference date tested against DaData and AData in every promotion query.
		/// </summary>
		public DateTime DataPromozione { get; }
		public string Cd_Agente1 { get; }
		public string Cd_Agente2 { get; }
		public string Cd_PG { get; }

		public string Cd_AR { get; }
		/// <summary>
		/// Has a private setter because ListinoScaglione may fill it when the constructor received
		/// null. The ??= there keeps a value that was passed in.
		/// </summary>
		public int? Id_LSArticolo { get; private set; }
		public int? Id_LSScaglione { get; }
		public string Cd_DOSottoCommessa { get; }
		public string Cd_VbCliente { get; }

		/// <summary>
		/// These group and class codes stay null until the Cliente entry (or the Articolo entry for
		/// the AR ones below) has been evaluated. From then on they are never null, only trimmed
		/// codes or an empty string. Reading them directly before that point gives null.
		/// </summary>
		public string Cd_CFGruppo1 { get; private set; }
		public string Cd_CFGruppo2 { get; private set; }
		public string Cd_CFGruppo3 { get; private set; }

		public string Cd_CFClasse1 { get; private set; }
		public string Cd_CFClasse2 { get; private set; }
		public string Cd_CFClasse3 { get; private set; }

		public string Cd_ARGruppo1 { get; private set; }
		public string Cd_ARGruppo2 { get; private set; }
		public string Cd_ARGruppo3 { get; private set; }

		public string Cd_ARClasse1 { get; private set; }
		public string Cd_ARClasse2 { get; private set; }
		public string Cd_ARClasse3 { get; private set; }

		/// <summary>
		/// Cd_LS, Id_LSRevisione and Cd_DOCommessa are filled as side effects of the
		/// ListinoRevisione, ListinoArticolo and SottoCommessa entries. They hold an empty string
		/// or 0 when the chain found nothing.
		/// </summary>
		public string Cd_LS { get; private set; }
		public int? Id_LSRevisione { get; private set; }
		public string Cd_DOCommessa { get; private set; }
	
		#endregion Proprietà

		#region Costruttore

		/// <summary>
		/// Every parameter after usePromozioni is optional. A code left null or blank makes the
		/// variables that depend on it return an empty string without a query. The constructor
		/// itself never touches the database.
		/// </summary>
		public PercStrSymbValueProvider(Target evalTarget, bool usePromozioni
						, string cdDO = null
						, string cdCF = null
						, DateTime? dataPromozione = null
						, string cdAgente1 = null, string cdAgente2 = null
						, string cdPG = null
						, string cdAR = null
						, int? idLSArticolo = null
						, int? idLSScaglione = null
						, string cdDOSottoCommessa = null
						, string sconto = null
						, string provvigione1 = null
						, string cdVbCliente = null
			) {
			this.EvalMode = evalTarget;
			// Computed once here, so every query from this instance reads the same column.
			this.colName = PercStringSqlValueProvider_Target_Extensions.ToColName(evalTarget);
			this.usePromo = usePromozioni;
			// Codes pass through NullIfWhiteSpace, and the lambdas then test them against null to
			// decide whether a lookup is possible at all.
			this.Cd_DO = cdDO.NullIfWhiteSpace();
			this.Cd_CF = cdCF.NullIfWhiteSpace();
			// Without a date the promotion queries use today's date, with DateTime.Now.Date
			// dropping the time of day.
			this.DataPromozione = dataPromozione ?? DateTime.Now.Date;
			this.Cd_Agente1 = cdAgente1.NullIfWhiteSpace();
			this.Cd_Agente2 = cdAgente2.NullIfWhiteSpace();
			this.Cd_PG = cdPG.NullIfWhiteSpace();
			this.Cd_AR = cdAR.NullIfWhiteSpace();
			this.Id_LSArticolo = idLSArticolo;
			this.Id_LSScaglione = idLSScaglione;
			this.Cd_DOSottoCommessa = cdDOSottoCommessa.NullIfWhiteSpace();
			this.Cd_VbCliente = cdVbCliente.NullIfWhiteSpace();

			#region Hydratazione di values

			// Each value below is a SimpleLazy: the lambda runs only when its Value is first read,
			// and later reads reuse that result, including its side effects on the Cd_*
			// properties.
			this.values = new Dictionary<VarNames, SimpleLazy<string>>();
			// The root of the customer hierarchy. One CF row supplies both the Target column and
			// the six group and class codes, so the dependent entries need no second CF query. For
			// example, Cd_CF "C1" whose row has Cd_CFGruppo1 "G " sets Cd_CFGruppo1 to "G". A
			// missing row or null columns leave the codes empty.
			values[VarNames.Cliente]							= new SimpleLazy<string>(() => { 
				if (Cd_CF != null) { 
					// ExecTuple maps the seven selected columns in order onto Item1..Item7. Item1
					// is the Target column and is returned, and Items 2 to 7 become the group and
					// class codes.
					var row = this.sqlConn.Value.ExecTuple<string, string, string, string, string, string, string>("Select " + this.colName + ", Cd_CFGruppo1, Cd_CFGruppo2, Cd_CFGruppo3, Cd_CFClasse1, Cd_CFClasse2, Cd_CFClasse3 From CF Where CD_CF = " + Cd_CF.ToSqlLiteral());
					this.Cd_CFGruppo1 = row?.Item2?.Trim() ?? String.Empty;
					this.Cd_CFGruppo2 = row?.Item3?.Trim() ?? String.Empty;
					this.Cd_CFGruppo3 = row?.Item4?.Trim() ?? String.Empty;
					this.Cd_CFClasse1 = row?.Item5?.Trim() ?? String.Empty;
					this.Cd_CFClasse2 = row?.Item6?.Trim() ?? String.Empty;
					this.Cd_CFClasse3 = row?.Item7?.Trim() ?? String.Empty;
					return row?.Item1?.Trim() ?? String.Empty; 
				} else {
					// With no customer code all six codes are set to an empty string rather than
					// left null. The dependent entries compare against "" and would otherwise miss
					// this case.
					this.Cd_CFGruppo1 = 
					this.Cd_CFGruppo2 = 
					this.Cd_CFGruppo3 = 
					this.Cd_CFClasse1 = 
					this.Cd_CFClasse2 = 
					this.Cd_CFClasse3 = String.Empty;
					return String.Empty; 
				}
			});
			// Reading values[Cliente] first guarantees Cd_CFGruppo1 has been filled. An empty code
			// short-circuits to an empty string with no query.
			values[VarNames.ClienteFamiglia]					= new SimpleLazy<string>(() => { _ = values[VarNames.Cliente].Value; return Cd_CFGruppo1 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From CFGruppo1 Where Cd_CFGruppo1 = " + this.Cd_CFGruppo1.ToSqlLiteral())?.Trim() ?? String.Empty; });
			// The deeper levels filter on every ancestor code as well as their own, so CFGruppo2
			// is looked up by Gruppo1 and Gruppo2 together, and CFGruppo3 by all three. The class
			// lookups below follow the same pattern.
			values[VarNames.ClienteGruppo]						= new SimpleLazy<string>(() => { _ = values[VarNames.Cliente].Value; return Cd_CFGruppo2 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From CFGruppo2 Where Cd_CFGruppo1 = " + this.Cd_CFGruppo1.ToSqlLiteral() + " And " + " Cd_CFGruppo2 = " + this.Cd_CFGruppo2.ToSqlLiteral())?.Trim() ?? String.Empty; });
			values[VarNames.ClienteSottoGruppo]					= new SimpleLazy<string>(() => { _ = values[VarNames.Cliente].Value; return Cd_CFGruppo3 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From CFGruppo3 Where Cd_CFGruppo1 = " + this.Cd_CFGruppo1.ToSqlLiteral() + " And " + " Cd_CFGruppo2 = " + this.Cd_CFGruppo2.ToSqlLiteral() + " And " + " Cd_CFGruppo3 = " + this.Cd_CFGruppo3.ToSqlLiteral())?.Trim() ?? String.Empty; });
			values[VarNames.ClienteCategoria]					= new SimpleLazy<string>(() => { _ = values[VarNames.Cliente].Value; return Cd_CFClasse1 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From CFClasse1 Where Cd_CFClasse1 = " + this.Cd_CFClasse1.ToSqlLiteral())?.Trim() ?? String.Empty; });
			values[VarNames.ClienteClasse]						= new SimpleLazy<string>(() => { _ = values[VarNames.Cliente].Value; return Cd_CFClasse2 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From CFClasse2 Where Cd_CFClasse1 = " + this.Cd_CFClasse1.ToSqlLiteral() + " And " + " Cd_CFClasse2 = " + this.Cd_CFClasse2.ToSqlLiteral())?.Trim() ?? String.Empty; });
			values[VarNames.ClienteSottoClasse]					= new SimpleLazy<string>(() => { _ = values[VarNames.Cliente].Value; return Cd_CFClasse3 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From CFClasse3 Where Cd_CFClasse1 = " + this.Cd_CFClasse1.ToSqlLiteral() + " And " + " Cd_CFClasse2 = " + this.Cd_CFClasse2.ToSqlLiteral() + " And " + " Cd_CFClasse3 = " + this.Cd_CFClasse3.ToSqlLiteral())?.Trim() ?? String.Empty; });
			// Mirrors the Cliente entry for the item: one AR row yields the Target column and the
			// six item group and class codes. A null Cd_AR sets them all to an empty string.
			values[VarNames.Articolo]							= new SimpleLazy<string>(() => { if (Cd_AR != null) { 
					var row = this.sqlConn.Value.ExecTuple<string, string, string, string, string, string, string>("Select " + this.colName + ", Cd_ARGruppo1, Cd_ARGruppo2, Cd_ARGruppo3, Cd_ARClasse1, Cd_ARClasse2, Cd_ARClasse3 From AR Where CD_AR = " + this.Cd_AR.ToSqlLiteral());
					this.Cd_ARGruppo1 = row?.Item2?.Trim() ?? String.Empty;
					this.Cd_ARGruppo2 = row?.Item3?.Trim() ?? String.Empty;
					this.Cd_ARGruppo3 = row?.Item4?.Trim() ?? String.Empty;
					this.Cd_ARClasse1 = row?.Item5?.Trim() ?? String.Empty;
					this.Cd_ARClasse2 = row?.Item6?.Trim() ?? String.Empty;
					this.Cd_ARClasse3 = row?.Item7?.Trim() ?? String.Empty;
					return row?.Item1?.Trim() ?? String.Empty; 
				} else {
					this.Cd_ARGruppo1 = 
					this.Cd_ARGruppo2 = 
					this.Cd_ARGruppo3 = 
					this.Cd_ARClasse1 = 
					this.Cd_ARClasse2 = 
					this.Cd_ARClasse3 = String.Empty;
					return String.Empty; 
				}
			});
			// Each item-level entry forces Articolo first, so its codes are set before the ""
			// test. The hierarchy filters match the customer side: level two by Gruppo1 and
			// Gruppo2, level three by all three.
			values[VarNames.ArticoloFamiglia]					= new SimpleLazy<string>(() => { _ = values[VarNames.Articolo].Value; return Cd_ARGruppo1 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From ARGruppo1 Where Cd_ARGruppo1 = " + this.Cd_ARGruppo1.ToSqlLiteral())?.Trim() ?? String.Empty; });
			values[VarNames.ArticoloGruppo]						= new SimpleLazy<string>(() => { _ = values[VarNames.Articolo].Value; return Cd_ARGruppo2 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From ARGruppo2 Where Cd_ARGruppo1 = " + this.Cd_ARGruppo1.ToSqlLiteral() + " And " + " Cd_ARGruppo2 = " + this.Cd_ARGruppo2.ToSqlLiteral())?.Trim() ?? String.Empty; });
			values[VarNames.ArticoloSottoGruppo]				= new SimpleLazy<string>(() => { _ = values[VarNames.Articolo].Value; return Cd_ARGruppo3 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From ARGruppo3 Where Cd_ARGruppo1 = " + this.Cd_ARGruppo1.ToSqlLiteral() + " And " + " Cd_ARGruppo2 = " + this.Cd_ARGruppo2.ToSqlLiteral() + " And " + " Cd_ARGruppo3 = " + this.Cd_ARGruppo3.ToSqlLiteral())?.Trim() ?? String.Empty; });
			values[VarNames.ArticoloCategoria]					= new SimpleLazy<string>(() => { _ = values[VarNames.Articolo].Value; return Cd_ARClasse1 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From ARClasse1 Where Cd_ARClasse1 = " + this.Cd_ARClasse1.ToSqlLiteral())?.Trim() ?? String.Empty; });
			values[VarNames.ArticoloClasse]						= new SimpleLazy<string>(() => { _ = values[VarNames.Articolo].Value; return Cd_ARClasse2 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From ARClasse2 Where Cd_ARClasse1 = " + this.Cd_ARClasse1.ToSqlLiteral() + " And " + " Cd_ARClasse2 = " + this.Cd_ARClasse2.ToSqlLiteral())?.Trim() ?? String.Empty; });
			values[VarNames.ArticoloSottoClasse]				= new SimpleLazy<string>(() => { _ = values[VarNames.Articolo].Value; return Cd_ARClasse3 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From ARClasse3 Where Cd_ARClasse1 = " + this.Cd_ARClasse1.ToSqlLiteral() + " And " + " Cd_ARClasse2 = " + this.Cd_ARClasse2.ToSqlLiteral() + " And " + " Cd_ARClasse3 = " + this.Cd_ARClasse3.ToSqlLiteral())?.Trim() ?? String.Empty; });
			
			// Payment, document and the two agent entries are single-table lookups with no parent.
			// They return an empty string when the code is null or the row or column is missing.
			values[VarNames.Pagamento]							= new SimpleLazy<string>(() => { if (this.Cd_PG != null) {
					return sqlConn.Value.ExecScalar<string>("Select " + colName + " From PG Where Cd_PG = " + this.Cd_PG.ToSqlLiteral())?.Trim() ?? String.Empty;
				} else {
					return String.Empty;
				} 
			});
			values[VarNames.Documento]							= new SimpleLazy<string>(() => { if (this.Cd_DO != null) {
					return sqlConn.Value.ExecScalar<string>("Select " + colName + " From DO Where Cd_DO = " + this.Cd_DO.ToSqlLiteral())?.Trim() ?? String.Empty;
				} else {
					return String.Empty;
				} 
			});
			
			values[VarNames.Agente1]							= new SimpleLazy<string>(() => { if (this.Cd_Agente1 != null) {
					return sqlConn.Value.ExecScalar<string>("Select " + colName + " From Agente Where Cd_Agente = " + this.Cd_Agente1.ToSqlLiteral())?.Trim() ?? String.Empty;
				} else {
					return String.Empty;
				} 
			});
			// Uses the same Agente table as Agente1, keyed by the second agent code.
			values[VarNames.Agente2]							= new SimpleLazy<string>(() => { if (this.Cd_Agente2 != null) {
					return sqlConn.Value.ExecScalar<string>("Select " + colName + " From Agente Where Cd_Agente = " + this.Cd_Agente2.ToSqlLiteral())?.Trim() ?? String.Empty;
				} else {
					return String.Empty;
				} 
			});

			// The top of the price-list chain: Listino → ListinoRevisione → ListinoArticolo →
			// (optionally) ListinoScaglione. Reading Listino first runs the revision lookup, which
			// sets Cd_LS. An empty Cd_LS means nothing was found upstream and no LS query runs.
			values[VarNames.Listino]							= new SimpleLazy<string>(() => { _ = values[VarNames.ListinoRevisione].Value; return Cd_LS == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From LS Where Cd_LS = " + this.Cd_LS.ToSqlLiteral())?.Trim() ?? String.Empty; });

			// By the time this test runs, ListinoArticolo has set Id_LSRevisione to a row value or
			// 0, so it is never null here. A value of 0 skips the query and clears Cd_LS, so
			// Listino also returns an empty string.
			values[VarNames.ListinoRevisione]					= new SimpleLazy<string>(() => { _ = values[VarNames.ListinoArticolo].Value; if (Id_LSRevisione != 0) { var row = this.sqlConn.Value.ExecTuple<string, string>("Select " + this.colName + ", Cd_LS From LSRevisione Where Id_LSRevisione = " + this.Id_LSRevisione.ToSqlLiteral());  this.Cd_LS = row?.Item2 ?? String.Empty; return row?.Item1?.Trim() ?? String.Empty; } else { this.Cd_LS = String.Empty; return String.Empty; } });
			// The scaglione lookup is forced only when no item id was given, because that lookup
			// is what may supply one. For example, with idLSScaglione 7 and no idLSArticolo, the
			// LSScaglione row sets Id_LSArticolo (say 42), LSArticolo 42 then sets Id_LSRevisione,
			// and that drives the revision query. With neither id, Id_LSArticolo becomes 0 and the
			// whole chain returns empty strings.
			values[VarNames.ListinoArticolo]					= new SimpleLazy<string>(() => { if (Id_LSArticolo == null) { _ = values[VarNames.ListinoScaglione].Value; } if (Id_LSArticolo != 0) { var row = this.sqlConn.Value.ExecTuple<string, int?>("Select " + this.colName + ", Id_LSRevisione From LSArticolo Where Id_LSArticolo = " + this.Id_LSArticolo.ToSqlLiteral());  this.Id_LSRevisione = row?.Item2 ?? 0; return row?.Item1?.Trim() ?? String.Empty; } else { this.Id_LSRevisione = 0; return String.Empty; } });
			// The ??= keeps an explicitly given Id_LSArticolo and only fills it from the price
			// break row when it was null. Without a price break it becomes 0, which
			// ListinoArticolo reads as "none".
			values[VarNames.ListinoScaglione]					= new SimpleLazy<string>(() => { if (Id_LSScaglione != null) { var row = this.sqlConn.Value.ExecTuple<string, int?>("Select " + this.colName + ", Id_LSArticolo From LSScaglione Where Id_LSScaglione = " + this.Id_LSScaglione.ToSqlLiteral()); this.Id_LSArticolo ??= row?.Item2 ?? 0; return row?.Item1?.Trim() ?? String.Empty; } else { this.Id_LSArticolo ??= 0; return String.Empty; } });

			// Forcing SottoCommessa first fills Cd_DOCommessa from the sub-job row. Without a
			// sub-job code it becomes an empty string and no DOCommessa query runs.
			values[VarNames.Commessa]							= new SimpleLazy<string>(() => { _ = values[VarNames.SottoCommessa].Value; return Cd_DOCommessa == "" ? String.Empty : sqlConn.Value.ExecScalar<string>("Select " + colName + " From DOCommessa Where Cd_DOCommessa = " + this.Cd_DOCommessa.ToSqlLiteral())?.Trim() ?? String.Empty; });
			// The only source of Cd_DOCommessa: the job code comes from the sub-job row, and no
			// constructor argument sets it.
			values[VarNames.SottoCommessa]						= new SimpleLazy<string>(() => { if (Cd_DOSottoCommessa != null) { var row = this.sqlConn.Value.ExecTuple<string, string>("Select " + this.colName + ", Cd_DOCommessa From DOSottoCommessa Where Cd_DOSottoCommessa = " + this.Cd_DOSottoCommessa.ToSqlLiteral()); this.Cd_DOCommessa = row?.Item2 ?? String.Empty; return row?.Item1?.Trim() ?? String.Empty; } else { this.Cd_DOCommessa = String.Empty; return String.Empty; } });

			// Constructor arguments captured by the closure. They are trimmed on first read, and
			// null becomes an empty string.
			values[VarNames.Sconto]								= new SimpleLazy<string>(() => { return sconto?.Trim() ?? String.Empty; });
			values[VarNames.Provvigione1]						= new SimpleLazy<string>(() => { return provvigione1?.Trim() ?? String.Empty; });


			// Customer-plus-item-group promotion. Only rows whose Tipo has bit 1 set and whose
			// DaData–AData range contains DataPromozione qualify. The deeper group columns must be
			// null so that only the family-level rule matches. Ordering by the range length in
			// days with Top 1 picks the narrowest period: of a 365-day and a 30-day rule both
			// covering the date, the 30-day one wins.
			values[VarNames.Cliente_ArticoloFamiglia]			= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_CF == null) return String.Empty; _ = values[VarNames.Articolo].Value; return Cd_ARGruppo1 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@"
					Select Top 1 " + colName + @" 
					From LSScCFARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_CF         = " + Cd_CF.ToSqlLiteral() + @" And 
							Cd_ARGruppo1  = " + Cd_ARGruppo1.ToSqlLiteral() + @" And
							Cd_ARGruppo2 Is Null                          And 
							Cd_ARGruppo3 Is Null                          And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });
			// Same as the family variant one level down: Gruppo1 and Gruppo2 must match and
			// Gruppo3 must be null, so a rule defined only at family level is not picked here.
			values[VarNames.Cliente_ArticoloGruppo]				= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_CF == null) return String.Empty; _ = values[VarNames.Articolo].Value; return Cd_ARGruppo2 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@"
					Select Top 1 " + colName + @" 
					From LSScCFARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_CF        = " + Cd_CF.ToSqlLiteral() + @" And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And 
							Cd_ARGruppo3 Is Null                         And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });
			// The deepest customer-plus-item-group level, requiring all three item group codes to
			// match.
			values[VarNames.Cliente_ArticoloSottogruppo]		= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_CF == null) return String.Empty; _ = values[VarNames.Articolo].Value; return Cd_ARGruppo3 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" 
					From LSScCFARGruppo  
					Where Tipo & 1 <> 0 And  
						Cd_CF        = " + Cd_CF.ToSqlLiteral() + @" And  
						Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And  
						Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And  
						Cd_ARGruppo3 = " + Cd_ARGruppo3.ToSqlLiteral() + @" And  
						" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData  
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });

			// Agent-plus-item-group promotion from LSScAgenteARGruppo. The rows are filtered by
			// agent, group levels and date range, with no Tipo condition in this query. The
			// narrowest date range again wins, and the null-agent check comes before Articolo is
			// forced, so no AR query runs without an agent.
			values[VarNames.Agente1_ArticoloFamiglia]			= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_Agente1 == null) return String.Empty; _ = values[VarNames.Articolo].Value; return Cd_ARGruppo1 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @"  
					From LSScAgenteARGruppo  
					Where Cd_Agente    = " + Cd_Agente1.ToSqlLiteral() + @" And  
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And  
							Cd_ARGruppo2 Is Null                         And  
							Cd_ARGruppo3 Is Null                         And  
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData  
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });
			values[VarNames.Agente1_ArticoloGruppo]			= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_Agente1 == null) return String.Empty; _ = values[VarNames.Articolo].Value; return Cd_ARGruppo2 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @"  
					From LSScAgenteARGruppo  
					Where Cd_Agente    = " + Cd_Agente1.ToSqlLiteral() + @" And  
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And  
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And  
							Cd_ARGruppo3 Is Null                         And  
					" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData  
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });
			values[VarNames.Agente1_ArticoloSottogruppo]		= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_Agente1 == null) return String.Empty; _ = values[VarNames.Articolo].Value; return Cd_ARGruppo3 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" From LSScAgenteARGruppo  
					Where Cd_Agente    = " + Cd_Agente1.ToSqlLiteral() + @" And  
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And  
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And  
							Cd_ARGruppo3 = " + Cd_ARGruppo3.ToSqlLiteral() + @" And  
					" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData  
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });

			// Identical to the Agente1 entries but keyed by Cd_Agente2. The three levels below
			// follow the same null and equality pattern on the group codes.
			values[VarNames.Agente2_ArticoloFamiglia]			= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_Agente2 == null) return String.Empty; _ = values[VarNames.Articolo].Value; return Cd_ARGruppo1 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @"  
					From LSScAgenteARGruppo  
					Where Cd_Agente    = " + Cd_Agente2.ToSqlLiteral() + @" And  
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And  
							Cd_ARGruppo2 Is Null                         And  
							Cd_ARGruppo3 Is Null                         And " + DataPromozione.ToSqlLiteral() + @" Between DaData And AData  
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });
			values[VarNames.Agente2_ArticoloGruppo]				= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_Agente2 == null) return String.Empty; _ = values[VarNames.Articolo].Value; return Cd_ARGruppo2 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" From LSScAgenteARGruppo  
					Where Cd_Agente    = " + Cd_Agente2.ToSqlLiteral() + @" And  
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And  
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And  
							Cd_ARGruppo3 Is Null                         And  
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData  
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });
			values[VarNames.Agente2_ArticoloSottogruppo]		= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_Agente2 == null) return String.Empty; _ = values[VarNames.Articolo].Value; return Cd_ARGruppo3 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @"  
					From LSScAgenteARGruppo  
					Where Cd_Agente    = " + Cd_Agente2.ToSqlLiteral() + @" And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And 
							Cd_ARGruppo3 = " + Cd_ARGruppo3.ToSqlLiteral() + @" And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData  
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });

			// Item-specific promotion valid for all customers: every customer column must be null.
			// It needs only Cd_AR, so it does not force the Articolo or Cliente entries.
			values[VarNames.Articolo_ClienteTutti]				= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_AR != null) { return sqlConn.Value.ExecScalar<string>(@"
					Select Top 1 " + colName + @" 
					From LSScARCFGruppo 
					Where Tipo & 1 <> 0 And 
						Cd_AR        = " + Cd_AR.ToSqlLiteral() + @" And 
						Cd_CF        Is Null                  And 
						Cd_CFGruppo1 Is Null                  And 
						Cd_CFGruppo2 Is Null                  And 
						Cd_CFGruppo3 Is Null                  And 
						" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });
			// Needs both codes. The rule must name this exact customer and have all customer group
			// columns null, so group-level rules for the same item are not returned here.
			values[VarNames.Articolo_Cliente]					= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_AR != null && Cd_CF != null) { return sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @"  
					From LSScARCFGruppo  
					Where Tipo & 1 <> 0 And  
							Cd_AR        = " + Cd_AR.ToSqlLiteral() + @" And  
							Cd_CF        = " + Cd_CF.ToSqlLiteral() + @" And 
							Cd_CFGruppo1 Is Null                  And  
							Cd_CFGruppo2 Is Null                  And 
							Cd_CFGruppo3 Is Null                  And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData  
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });
			// Item promotion aimed at a customer family: Cd_CF must be null in the row and
			// Cd_CFGruppo1 must match. Cliente is forced only after the Cd_AR check, to obtain the
			// customer's family code.
			values[VarNames.Articolo_ClienteFamiglia]			= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_AR == null) return String.Empty; _ = values[VarNames.Cliente].Value; return Cd_CFGruppo1 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @"  
					From LSScARCFGruppo   
					Where Tipo & 1 <> 0 And 
							Cd_AR        = " + Cd_AR.ToSqlLiteral() + @" And   
							Cd_CF        Is Null                         And   
							Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And   
							Cd_CFGruppo2 Is Null                         And   
							Cd_CFGruppo3 Is Null                         And   
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData   
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });
			// The customer-group and subgroup variants repeat this pattern, matching each ancestor
			// customer code as well.
			values[VarNames.Articolo_ClienteGruppo]				= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_AR == null) return String.Empty; _ = values[VarNames.Cliente].Value; return Cd_CFGruppo2 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @"  
					From LSScARCFGruppo   
					Where Tipo & 1 <> 0 And   
							Cd_AR        = " + Cd_AR.ToSqlLiteral() + @" And  
							Cd_CF        Is Null                         And  
							Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And 
							Cd_CFGruppo2 = " + Cd_CFGruppo2.ToSqlLiteral() + @" And  
							Cd_CFGruppo3 Is Null                         And  
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });
			values[VarNames.Articolo_ClienteSottogruppo]		= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; if (Cd_AR == null) return String.Empty; _ = values[VarNames.Cliente].Value; return Cd_CFGruppo3 == "" ? String.Empty : sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @"  
					From LSScARCFGruppo Where Tipo & 1 <> 0 And 
						Cd_AR        = " + Cd_AR.ToSqlLiteral() + @" And   
						Cd_CF        Is Null  								And 
						Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And  
						Cd_CFGruppo2 = " + Cd_CFGruppo2.ToSqlLiteral() + @" And  
						Cd_CFGruppo3 = " + Cd_CFGruppo3.ToSqlLiteral() + @" And  
						" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData  
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; });

			// Item-group promotion for all customers in LSScCFGruppoARGruppo: the family code
			// matches, the deeper item levels are null and every customer group column is null.
			// Only Articolo is forced because no customer code is used.
			values[VarNames.ArticoloFamiglia_ClienteTutti]		= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value;  if (Cd_ARGruppo1 != "") { return sqlConn.Value.ExecScalar<string>(@"
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 Is Null                         And 
							Cd_ARGruppo3 Is Null                         And 
							Cd_CFGruppo1 Is Null                         And 
							Cd_CFGruppo2 Is Null                         And 
							Cd_CFGruppo3 Is Null                         And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });
			// Needs both an item family and a customer family. Forcing Articolo and Cliente before
			// the test ensures both code sets are filled. If either is empty no query runs.
			values[VarNames.ArticoloFamiglia_ClienteFamiglia]	= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value; _ = values[VarNames.Cliente].Value; if (Cd_ARGruppo1 != "" && Cd_CFGruppo1 != "") { return sqlConn.Value.ExecScalar<string>(@"
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 Is Null                         And 
							Cd_ARGruppo3 Is Null                         And 
							Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And 
							Cd_CFGruppo2 Is Null                         And 
							Cd_CFGruppo3 Is Null                         And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });
			values[VarNames.ArticoloFamiglia_ClienteGruppo]		= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value; _ = values[VarNames.Cliente].Value; if (Cd_ARGruppo1 != "" && Cd_CFGruppo2 != "") { return sqlConn.Value.ExecScalar<string>(@"
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 Is Null                         And 
							Cd_ARGruppo3 Is Null                         And 
							Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And 
							Cd_CFGruppo2 = " + Cd_CFGruppo2.ToSqlLiteral() + @" And 
							Cd_CFGruppo3 Is Null                         And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });
			// The customer side here matches all three customer group levels while the item side
			// stays at family level. The remaining ArticoloGruppo and ArticoloSottogruppo entries
			// repeat this grid with deeper item levels.
			values[VarNames.ArticoloFamiglia_ClienteSottogruppo]= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value; _ = values[VarNames.Cliente].Value; if (Cd_ARGruppo1 != "" && Cd_CFGruppo3 != "") { return sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 Is Null                         And 
							Cd_ARGruppo3 Is Null                         And 
							Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And 
							Cd_CFGruppo2 = " + Cd_CFGruppo2.ToSqlLiteral() + @" And 
							Cd_CFGruppo3 = " + Cd_CFGruppo3.ToSqlLiteral() + @" And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });

			// Second item level with no customer restriction: Gruppo1 and Gruppo2 match, and
			// Gruppo3 and all customer group columns are null.
			values[VarNames.ArticoloGruppo_ClienteTutti]		= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value; if (Cd_ARGruppo2 != "") { return sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And 
							Cd_ARGruppo3 Is Null                         And 
							Cd_CFGruppo1 Is Null                         And 
							Cd_CFGruppo2 Is Null                         And 
							Cd_CFGruppo3 Is Null                         And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });
			values[VarNames.ArticoloGruppo_ClienteFamiglia]		= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value; _ = values[VarNames.Cliente].Value; if (Cd_ARGruppo2 != "" && Cd_CFGruppo1 != "") { return sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And 
							Cd_ARGruppo3 Is Null                         And 
							Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And 
							Cd_CFGruppo2 Is Null                         And 
							Cd_CFGruppo3 Is Null                         And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });
			values[VarNames.ArticoloGruppo_ClienteGruppo]		= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value;  _ = values[VarNames.Cliente].Value;  if (Cd_ARGruppo2 != "" && Cd_CFGruppo2 != "") { return sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And 
							Cd_ARGruppo3 Is Null                         And 
							Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And 
							Cd_CFGruppo2 = " + Cd_CFGruppo2.ToSqlLiteral() + @" And 
							Cd_CFGruppo3 Is Null                         And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });
			values[VarNames.ArticoloGruppo_ClienteSottogruppo]	= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value; _ = values[VarNames.Cliente].Value;  if (Cd_ARGruppo2 != "" && Cd_CFGruppo3 != "") { return sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And 
							Cd_ARGruppo3 Is Null                         And 
							Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And 
							Cd_CFGruppo2 = " + Cd_CFGruppo2.ToSqlLiteral() + @" And 
							Cd_CFGruppo3 = " + Cd_CFGruppo3.ToSqlLiteral() + @" And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });

			// Deepest item level with no customer restriction. Entries from here to the end pair
			// the full item subgroup path with each customer group depth.
			values[VarNames.ArticoloSottogruppo_ClienteTutti]	= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value; if (Cd_ARGruppo3 != "") { return sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And 
							Cd_ARGruppo3 = " + Cd_ARGruppo3.ToSqlLiteral() + @" And 
							Cd_CFGruppo1 Is Null                         And 
							Cd_CFGruppo2 Is Null                         And 
							Cd_CFGruppo3 Is Null                         And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });
			values[VarNames.ArticoloSottogruppo_ClienteFamiglia]= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value; _ = values[VarNames.Cliente].Value; if (Cd_ARGruppo3 != "" && Cd_CFGruppo1 != "") { return sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And 
							Cd_ARGruppo3 = " + Cd_ARGruppo3.ToSqlLiteral() + @" And 
							Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And 
							Cd_CFGruppo2 Is Null                         And 
							Cd_CFGruppo3 Is Null                         And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });
			values[VarNames.ArticoloSottogruppo_ClienteGruppo]	= new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value; _ = values[VarNames.Cliente].Value; if (Cd_ARGruppo3 != "" && Cd_CFGruppo2 != "") { return sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And 
							Cd_ARGruppo3 = " + Cd_ARGruppo3.ToSqlLiteral() + @" And 
							Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And 
							Cd_CFGruppo2 = " + Cd_CFGruppo2.ToSqlLiteral() + @" And 
							Cd_CFGruppo3 Is Null                         And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });
			// The most specific combination, with all three item and all three customer group
			// codes required to match.
			values[VarNames.ArticoloSottogruppo_ClienteSottogruppo] = new SimpleLazy<string>(() => { if (!this.usePromo) return String.Empty; _ = values[VarNames.Articolo].Value; _ = values[VarNames.Cliente].Value; if (Cd_ARGruppo3 != "" && Cd_CFGruppo3 != "") { return sqlConn.Value.ExecScalar<string>(@" 
					Select Top 1 " + colName + @" 
					From LSScCFGruppoARGruppo 
					Where Tipo & 1 <> 0 And 
							Cd_ARGruppo1 = " + Cd_ARGruppo1.ToSqlLiteral() + @" And 
							Cd_ARGruppo2 = " + Cd_ARGruppo2.ToSqlLiteral() + @" And  
							Cd_ARGruppo3 = " + Cd_ARGruppo3.ToSqlLiteral() + @" And 
							Cd_CFGruppo1 = " + Cd_CFGruppo1.ToSqlLiteral() + @" And 
							Cd_CFGruppo2 = " + Cd_CFGruppo2.ToSqlLiteral() + @" And 
							Cd_CFGruppo3 = " + Cd_CFGruppo3.ToSqlLiteral() + @" And 
							" + DataPromozione.ToSqlLiteral() + @" Between DaData And AData 
					Order By DateDiff(day, DaData, AData)")?.Trim() ?? String.Empty; } else { return String.Empty; } });

			#endregion
		}

		#endregion Costruttore

		#region Metodi

		/// <summary>
		/// Disposes the connection only if a lookup created it, so a provider that never queried
		/// does not open a connection just to close it. Values already computed stay readable
		/// afterwards, but a first read of any other database-backed entry would use the disposed
		/// connection.
		/// </summary>
		public void Dispose() {
			if (sqlConn.IsValueCreated)
				sqlConn.Value.Dispose();
		}

		/// <summary>
		/// The entry point used through IValueProvider. Evaluating the entry may run several
		/// queries along its parent chain and fills the related Cd_* properties.
		/// </summary>
		public string GetValue(string id) {
			VarNames typedId;
			// Name matching here is case-sensitive, unlike ProperCase. A recognised name that the
			// current Target forbids fails the same way as an unknown one. For example, "Sconto"
			// with Target.RigaSconto reaches the default branch of IsVarValid and throws.
			if (Enum.TryParse(id, out typedId) && IsVarValid(typedId)) {
				return this.values[typedId].Value;
			} else {
				throw new NotImplementedException("Variabile " + id + " non riconosciuta.");
			}
		}

		/// <summary>
		/// Decides per Target which names may be read: TestaSconto gets only the allow-list,
		/// RigaProvvigione2 gets everything, RigaProvvigione1 excludes Provvigione1, and every
		/// other target excludes both Sconto and Provvigione1.
		/// </summary>
		private bool IsVarValid(VarNames typedId) {
			switch (EvalMode) {
				case Target.TestaSconto: return typedId.IsIn(validVars4ScontoCassa);
				case Target.RigaProvvigione2: return true;
				case Target.RigaProvvigione1: return !typedId.IsIn(VarNames.Provvigione1);
				default: return !typedId.IsIn(VarNames.Sconto, VarNames.Provvigione1);
			}
		}


		/// <summary>
		/// Case-insensitive counterpart of GetValue that returns the enum's canonical spelling
		/// without evaluating anything. For example, "cliente" becomes "Cliente". It applies the
		/// same Target restrictions and the same exception.
		/// </summary>
		public string ProperCase(string id) {
			VarNames typedId;
			if (Enum.TryParse(id, true, out typedId) && IsVarValid(typedId)) {
				return typedId.ToString();
			} else {
				throw new NotImplementedException("Variabile " + id + " non riconosciuta.");
			}
		}

		
		/// <summary>
		/// Evaluates every variable the Target allows, so it can run all the queries at once and
		/// fill every derived property. Each line has the form "Name =&gt; value". By default
		/// entries whose value is an empty string are left out.
		/// </summary>
		public StringBuilder DumpAllValues(bool excludeEmptyVars = true) {
			var dump = new StringBuilder();
			// Iterates in enum declaration order, so parent entries such as Cliente are usually
			// computed before their dependents. Correctness does not depend on this order, because
			// each dependent forces its parent itself.
			foreach (var item in Enum.GetValues(typeof(VarNames)).Cast<VarNames>()) {
				if (this.IsVarValid(item)) {
					var valore = this.values[item].Value;
					// Skips a line only when the value is empty and exclusion is on. With
					// excludeEmptyVars false, every allowed name appears even with an empty value.
					if (!(valore == String.Empty && excludeEmptyVars)) {
						dump.AppendLine(String.Format("{0} => {1}", item, valore));
					}
				}
			}
			return dump;
		}

	
		#endregion Metodi

	}

}
