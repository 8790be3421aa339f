-- Stand-in for SQL Server: the login "sa" and one company database on PostgreSQL, with only the
-- tables and columns that the program reads. Run by uruchom.sh as the postgres user.
CREATE ROLE sa LOGIN PASSWORD 'Haslo123';
CREATE DATABASE firma_demo OWNER sa;

\connect firma_demo
SET ROLE sa;

-- T-SQL joins strings with +.
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);

CREATE TABLE pd_Uzytkownik (
    uz_Id int PRIMARY KEY,
    uz_Login varchar(20) NOT NULL,
    uz_Imie varchar(30),
    uz_Nazwisko varchar(50),
    uz_Status int NOT NULL
);

CREATE TABLE sl_Magazyn (
    mag_Id int PRIMARY KEY,
    mag_Symbol varchar(10) NOT NULL,
    mag_Nazwa varchar(50) NOT NULL
);

CREATE TABLE sl_MagazynProfil (
    pf_IdObiektu int NOT NULL,
    pf_idUzytkownika int NOT NULL
);

CREATE TABLE adr__Ewid (
    adr_IdObiektu int NOT NULL,
    adr_TypAdresu int NOT NULL,
    adr_NIP varchar(20)
);

INSERT INTO pd_Uzytkownik VALUES
    (1, 'ADM', 'Anna', 'Kowalska', 1),
    (2, 'JN', 'Jan', 'Nowak', 1),
    (3, 'PW', 'Piotr', 'Wiśniewski', 1),
    (4, 'EZ', 'Ewa', 'Zielińska', 0);

INSERT INTO sl_Magazyn VALUES
    (1, 'MAG', 'Magazyn główny'),
    (2, 'HURT', 'Magazyn hurtowy'),
    (3, 'SKLEP', 'Sklep');

INSERT INTO sl_MagazynProfil VALUES (3, 2);

INSERT INTO adr__Ewid VALUES
    (1, 8, '525-000-12 34'),
    (2, 1, '111-222-33-44');
