-- The tables that CustomerService reads; DDL that Access and SQLite both take.
-- A caption is a row of tblSettings: SettingName '<table>.Caption' or '<table>.<field>.Caption',
-- SettingValue the caption.
CREATE TABLE tblUsers (ID INTEGER PRIMARY KEY, UserName VARCHAR(255), UserPassword VARCHAR(255));
CREATE TABLE tblSettings (ID INTEGER PRIMARY KEY, SettingName VARCHAR(255), SettingValue VARCHAR(255));
