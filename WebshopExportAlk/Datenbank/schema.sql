-- Artikeltabelle, die Resources.AbfrageArtikelDaten liest und Resources.AbfrageSetztenWebshopFlag ändert.
CREATE TABLE Artikel (
	Artikelnummer NVARCHAR(20) NOT NULL PRIMARY KEY,
	EAN NVARCHAR(13) NOT NULL,
	Verkaufspreis DECIMAL(10, 2) NOT NULL,
	MwStKlasse INT NOT NULL,
	Inhalt FLOAT,
	Webshop BIT NOT NULL DEFAULT 0
);
