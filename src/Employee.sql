CREATE TABLE Employee (ID int IDENTITY PRIMARY KEY, Name nvarchar(50));
