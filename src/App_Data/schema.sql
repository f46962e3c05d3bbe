-- Tables and columns of the document register that the page reads, in SQL Server's dialect.
CREATE TABLE login9 ([key] nvarchar(50), [text] nvarchar(100), parent nvarchar(50), viv bit);
CREATE TABLE rekv (nn decimal(18, 0), naim nvarchar(200));
CREATE TABLE vx (nom int, org decimal(18, 0), datt0 datetime, dkk0 datetime, dsnk0 nvarchar(50), ktr bit, nmestonah nvarchar(50),
    pop1 nvarchar(100), pop2 nvarchar(100), pop3 nvarchar(100), pop4 nvarchar(100), pop5 nvarchar(100));
CREATE TABLE [is] (nomis int, org decimal(18, 0), datt0 datetime, dsk0 datetime, datisp0 nvarchar(50), kon bit, nmestonah nvarchar(50),
    pop1 nvarchar(100), pop2 nvarchar(100), pop3 nvarchar(100), pop4 nvarchar(100), pop5 nvarchar(100));
CREATE TABLE vnu (nomis int, org decimal(18, 0), datt0 datetime, dsk0 datetime, datisp0 nvarchar(50), kon bit, nmestonah nvarchar(50),
    pop1 nvarchar(100), pop2 nvarchar(100), pop3 nvarchar(100), pop4 nvarchar(100), pop5 nvarchar(100));
CREATE TABLE nast (fstream bit);
CREATE TABLE fotvx (dopn int, put nvarchar(260), foto0 image);
CREATE TABLE fotis (dopn int, put nvarchar(260), foto0 image);
CREATE TABLE fotvnu (dopn int, put nvarchar(260), foto0 image);
CREATE TABLE phvx (file_stream image, name nvarchar(260));
CREATE TABLE phis (file_stream image, name nvarchar(260));
CREATE TABLE phvn (file_stream image, name nvarchar(260));
