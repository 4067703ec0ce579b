using System;
using System.Linq;
using Vallarex.Arca.PercEng.SqlClr;
using Xunit;
using Target = Vallarex.Arca.PercEng.PercStrSymbValueProvider.Target;

namespace Vallarex.Arca.PercEng.Tests
{
    /// <summary>
    /// The stand-in database with the rows the tests read.
    /// </summary>
    public class SalesDatabase : StandInDatabase
    {
        /// <summary>
        /// Each Insert names a table and its column-value pairs. The document types DR, DG and DL
        /// carry different formulas, so each test can choose which variables it exercises.
        /// </summary>
        public SalesDatabase()
        {
            Insert("Preferenza", ("Promozioni", 0));
            // DR dates promotions by the delivery date. Its row discount Cliente +
            // Articolo_Cliente reads C001's 10 and, for item A1, the 7 of the A1/C001 promotion.
            Insert("DO", ("Cd_DO", "DR"), ("Sconto", "1"), ("PromozioniADataConsegna", 1), ("ScontoRiga", "Cliente + Articolo_Cliente"),
                ("ProvvigioneRiga_1", "Agente1 + ArticoloFamiglia"), ("ProvvigioneRiga_2", "Provvigione1 | 2"), ("ScontoCassa", "Pagamento + ClienteFamiglia"));
            Insert("DO", ("Cd_DO", "DG"), ("PromozioniADataConsegna", 0), ("ScontoRiga", "ClienteGruppo + ClienteSottoGruppo + ArticoloSottoGruppo + ArticoloClasse"),
                ("ScontoCassa", "Cliente + Articolo"));
            // DL's formula walks the price-list chain: list LS1, revision 1, item row 10 and tier
            // 100, whose discounts are 1, 2, 3 and 4.
            Insert("DO", ("Cd_DO", "DL"), ("ScontoRiga", "Listino + ListinoRevisione + ListinoArticolo + ListinoScaglione"));

            // C001's codes G1, G2 and G3 key the three CFGruppo tables, and each deeper table is
            // keyed by all the earlier codes.
            Insert("CF", ("Cd_CF", "C001"), ("Sconto", "10"), ("Cd_CFGruppo1", "G1"), ("Cd_CFGruppo2", "G2"), ("Cd_CFGruppo3", "G3"), ("Cd_LS_1", "LS1"));
            Insert("CF", ("Cd_CF", "F001"), ("Sconto", "20"));
            Insert("CFGruppo1", ("Cd_CFGruppo1", "G1"), ("Sconto", "2"));
            Insert("CFGruppo2", ("Cd_CFGruppo1", "G1"), ("Cd_CFGruppo2", "G2"), ("Sconto", "3"));
            Insert("CFGruppo3", ("Cd_CFGruppo1", "G1"), ("Cd_CFGruppo2", "G2"), ("Cd_CFGruppo3", "G3"), ("Sconto", "4"));
            Insert("AR", ("Cd_AR", "A1"), ("Sconto", "5"), ("Cd_ARGruppo1", "AG1"), ("Cd_ARGruppo2", "AG2"), ("Cd_ARGruppo3", "AG3"), ("Cd_ARClasse1", "AK1"), ("Cd_ARClasse2", "AK2"));
            Insert("ARGruppo1", ("Cd_ARGruppo1", "AG1"), ("Provvigione", "4"));
            Insert("ARGruppo3", ("Cd_ARGruppo1", "AG1"), ("Cd_ARGruppo2", "AG2"), ("Cd_ARGruppo3", "AG3"), ("Sconto", "8"));
            Insert("ARClasse2", ("Cd_ARClasse1", "AK1"), ("Cd_ARClasse2", "AK2"), ("Sconto", "9"));
            Insert("PG", ("Cd_PG", "PG1"), ("Sconto", "3"));
            Insert("Agente", ("Cd_Agente", "AG"), ("Provvigione", "5"));

            // Both promotions cover all of March. C001 gets 7 and F001 gets 6, but F001's applies
            // only when the Promozioni flag is on.
            Insert("LSScARCFGruppo", ("Tipo", 1), ("Cd_AR", "A1"), ("Cd_CF", "C001"), ("DaData", new DateTime(2026, 3, 1)), ("AData", new DateTime(2026, 3, 31)), ("Sconto", "7"));
            Insert("LSScARCFGruppo", ("Tipo", 1), ("Cd_AR", "A1"), ("Cd_CF", "F001"), ("DaData", new DateTime(2026, 3, 1)), ("AData", new DateTime(2026, 3, 31)), ("Sconto", "6"));

            Insert("LS", ("Cd_LS", "LS1"), ("Sconto", "1"));
            Insert("LSRevisione", ("Id_LSRevisione", 1), ("Cd_LS", "LS1"), ("DataPubblicazione", new DateTime(2026, 1, 1)), ("Sconto", "2"));
            Insert("LSArticolo", ("Id_LSArticolo", 10), ("Id_LSRevisione", 1), ("Cd_AR", "A1"), ("Sconto", "3"));
            // QuantitaMinima 10 decides the VBSconR test: a quantity of 12 reaches this tier and a
            // quantity of 5 does not.
            Insert("LSScaglione", ("Id_LSScaglione", 100), ("Id_LSArticolo", 10), ("QuantitaMinima", 10m), ("Sconto", "4"));

            Insert("VBConfigurazione", ("TipoVal", 3), ("Cd_LS", "LS1"), ("Cd_CF", "C001"), ("ScontoRiga", "Listino"));
            Insert("VBCliente", ("Cd_VBCliente", "V1"), ("Cd_CF", "C001"));
            Insert("VBCausale", ("Cd_VBCausale", "VC"), ("ScontoRiga", "Cliente + ListinoScaglione"));
        }
    }

    [Collection("database")]
    public class DatabaseTests
    {
        private readonly SalesDatabase database;

        public DatabaseTests(SalesDatabase database)
        {
            this.database = database;
        }

        static readonly DateTime March15 = new DateTime(2026, 3, 15);

        [Fact]
        public void DoRigScontoProvvEvaluateReadsTheDocumentTypesFormula()
        {
            // Target 1 reads ScontoRiga, giving Cliente's 10 plus the 7 of the promotion in force
            // on March 15.
            Assert.Equal("10+7", SqlClrRoutines.DoRig_ScontoProvv_Evaluate(1, "DR", "C001", March15, cdAR: "A1").Value);
            // Target 2 reads ProvvigioneRiga_1, giving agent AG's 5 and item group AG1's 4.
            Assert.Equal("5+4", SqlClrRoutines.DoRig_ScontoProvv_Evaluate(2, "DR", "C001", March15, cdAgente1: "AG", cdAR: "A1").Value);
            // Target 3's formula, Provvigione1 | 2, takes the passed 2.5 because it is the first
            // value present.
            Assert.Equal("2.5", SqlClrRoutines.DoRig_ScontoProvv_Evaluate(3, "DR", "C001", March15, provvigione1: "2.5").Value);
        }

        [Fact]
        public void DoTesScontoEvaluateReadsTheHeaderFormula()
        {
            // More calls than the pool holds: each one gives its connections back.
            for (var call = 0; call < 10; call++)
                Assert.Equal("3+2", SqlClrRoutines.DoTes_Sconto_Evaluate("DR", "C001", cdPG: "PG1").Value);
        }

        [Fact]
        public void VBSconRScontoEvaluateReadsTheConfigurationAndThePriceListTier()
        {
            // Quantity 12 reaches tier 100's minimum of 10, adding its 4 to the customer's 10.
            // Quantity 5 finds no tier, so only Cliente remains.
            Assert.Equal("10+4", SqlClrRoutines.VBSconR_Sconto_Evaluate("VC", "V1", March15, "A1", 12m).Value);
            Assert.Equal("10", SqlClrRoutines.VBSconR_Sconto_Evaluate("VC", "V1", March15, "A1", 5m).Value);
        }

        [Fact]
        public void DumpAllValuesListsTheTargetsVariables()
        {
            // For the header target, the provider lists each variable with its value, one per
            // line. Documento's 1 comes from DR.
            var dump = new PercStrSymbValueProvider(Target.TestaSconto, false, "DR", "C001", cdPG: "PG1").DumpAllValues().ToString();

            Assert.Equal(new[] { "Cliente => 10", "ClienteFamiglia => 2", "ClienteGruppo => 3", "ClienteSottoGruppo => 4", "Pagamento => 3", "Documento => 1" },
                dump.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void APromotionAppliesOnlyInsideItsDateWindow()
        {
            // The document type dates promotions by the delivery date.
            Assert.Equal("10", SqlClrRoutines.DoRig_ScontoProvv_Evaluate(1, "DR", "C001", March15, new DateTime(2026, 4, 1), cdAR: "A1").Value);
            // The order date is outside the window but the delivery date is inside it, and DR goes
            // by the delivery date, so the promotion applies.
            Assert.Equal("10+7", SqlClrRoutines.DoRig_ScontoProvv_Evaluate(1, "DR", "C001", new DateTime(2026, 2, 1), new DateTime(2026, 3, 31), cdAR: "A1").Value);
        }

        [Fact]
        public void CustomerAndItemGroupLevelsAreRead()
        {
            // DG's formula reads ClienteGruppo 3, ClienteSottoGruppo 4, ArticoloSottoGruppo 8 from
            // ARGruppo3 and ArticoloClasse 9 from ARClasse2.
            Assert.Equal("3+4+8+9", SqlClrRoutines.DoRig_ScontoProvv_Evaluate(1, "DG", "C001", March15, cdAR: "A1").Value);
        }

        [Fact]
        public void ThePriceListChainStartsFromATier()
        {
            // Only tier 100 is given, and each level above it is found through its parent id.
            Assert.Equal("1+2+3+4", SqlClrRoutines.DoRig_ScontoProvv_Evaluate(1, "DL", "C001", March15, idLSScaglione: 100).Value);
        }

        [Fact]
        public void AQuotedOrUnknownCodeFindsNoRow()
        {
            // A quote inside a code still gives a working query: O'Neil matches no CF row, so the
            // result is empty, as it is for the unknown type XX.
            Assert.Equal("", SqlClrRoutines.DoRig_ScontoProvv_Evaluate(1, "DR", "O'Neil", March15).Value);
            Assert.Equal("", SqlClrRoutines.DoRig_ScontoProvv_Evaluate(1, "XX", "C001", March15).Value);
        }

        [Fact]
        public void TheHeaderTargetRefusesAnItemVariable()
        {
            // DG's ScontoCassa names Articolo, which the header target does not allow, so the
            // routine returns the error marker.
            Assert.Equal("-0.000000", SqlClrRoutines.DoTes_Sconto_Evaluate("DG", "C001").Value);
        }

        [Fact]
        public void AnFCodeCounterpartGetsPromotionsOnlyWhenTheGlobalFlagIsOn()
        {
            // With Promozioni at 0, F001 gets only its own 20.
            Assert.Equal("20", SqlClrRoutines.DoRig_ScontoProvv_Evaluate(1, "DR", "F001", March15, cdAR: "A1").Value);
            // Sets the flag column to 1 << 30. The finally block resets it to 0 so other tests
            // using the shared database see it off.
            database.Execute("Update Preferenza Set Promozioni = @on", new System.Data.SqlClient.SqlParameter("@on", 1 << 30));
            try
            {
                Assert.Equal("20+6", SqlClrRoutines.DoRig_ScontoProvv_Evaluate(1, "DR", "F001", March15, cdAR: "A1").Value);
            }
            finally
            {
                database.Execute("Update Preferenza Set Promozioni = 0");
            }
        }
    }
}
