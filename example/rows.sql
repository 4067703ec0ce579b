-- Sample rows for the example host (README): one document type, customer, item, agent, price list,
-- promotion and counter-sale configuration.
INSERT INTO Preferenza (Promozioni) VALUES (0);
INSERT INTO DO (Cd_DO, Sconto, Provvigione, PromozioniADataConsegna, ScontoRiga, ProvvigioneRiga_1, ProvvigioneRiga_2, ScontoCassa)
  VALUES ('FAT', '1', '0.5', 1, 'Cliente + Articolo_Cliente + ListinoScaglione', 'Agente1 + ArticoloFamiglia', 'Provvigione1 | 2', 'Pagamento + ClienteFamiglia');
INSERT INTO CF (Cd_CF, Sconto, Provvigione, Cd_CFGruppo1, Cd_LS_1) VALUES ('C001', '10', '1', 'G1', 'LS1');
INSERT INTO CFGruppo1 (Cd_CFGruppo1, Sconto, Provvigione) VALUES ('G1', '2', '0');
INSERT INTO AR (Cd_AR, Sconto, Provvigione, Cd_ARGruppo1) VALUES ('A1', '5', '3', 'AG1');
INSERT INTO ARGruppo1 (Cd_ARGruppo1, Sconto, Provvigione) VALUES ('AG1', '1', '4');
INSERT INTO PG (Cd_PG, Sconto, Provvigione) VALUES ('PG1', '3', '0');
INSERT INTO Agente (Cd_Agente, Sconto, Provvigione) VALUES ('AG', '0', '5');
INSERT INTO LS (Cd_LS, Sconto, Provvigione) VALUES ('LS1', '', '');
INSERT INTO LSRevisione (Id_LSRevisione, Cd_LS, DataPubblicazione, Sconto, Provvigione) VALUES (1, 'LS1', '2026-01-01T00:00:00.000', '', '');
INSERT INTO LSArticolo (Id_LSArticolo, Id_LSRevisione, Cd_AR, Sconto, Provvigione) VALUES (10, 1, 'A1', '4', '');
INSERT INTO LSScaglione (Id_LSScaglione, Id_LSArticolo, QuantitaMinima, Sconto, Provvigione) VALUES (100, 10, 10, '6', '');
INSERT INTO LSScARCFGruppo (Tipo, Cd_AR, Cd_CF, DaData, AData, Sconto, Provvigione)
  VALUES (1, 'A1', 'C001', '2026-03-01T00:00:00.000', '2026-03-31T00:00:00.000', '7', '');
INSERT INTO VBConfigurazione (TipoVal, Cd_LS, Cd_CF, ScontoRiga) VALUES (3, 'LS1', 'C001', 'Listino');
INSERT INTO VBCliente (Cd_VBCliente, Cd_CF) VALUES ('V1', 'C001');
INSERT INTO VBCausale (Cd_VBCausale, ScontoRiga) VALUES ('VC', 'Cliente + ListinoScaglione');
