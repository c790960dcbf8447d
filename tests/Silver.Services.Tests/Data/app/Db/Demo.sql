-- The business data of the Demo solution.
CREATE TABLE Person (PersonId nvarchar(20) PRIMARY KEY, FirstName nvarchar(100), LastName nvarchar(100), Email nvarchar(200),
  USERID uniqueidentifier, Photo varbinary, Thumbnail varbinary);
CREATE TABLE Notification (NotificationId uniqueidentifier PRIMARY KEY, PersonId nvarchar(20), Message nvarchar(400),
  Details nvarchar(1000), Link nvarchar(400), SeenAt datetime);

INSERT INTO Person VALUES ('1', 'Ada', 'Admin', 'admin@demo.local', 'b1000000-0000-0000-0000-000000000001', NULL, NULL);
INSERT INTO Person VALUES ('2', 'Jan', 'Jansen', 'jan@demo.local', 'b1000000-0000-0000-0000-000000000002', NULL, NULL);
INSERT INTO Person VALUES ('3', 'Eva', 'Extern', 'eva@demo.local', 'b1000000-0000-0000-0000-000000000003', NULL, NULL);
INSERT INTO Person VALUES ('4', 'Piet', 'Nieuw', 'piet@demo.local', NULL, NULL, NULL);
CREATE TABLE Customer (CustomerId int PRIMARY KEY, Name nvarchar(100), City nvarchar(100), Active int, CreatedOn datetime,
  Code nvarchar(100), Score int);
CREATE TABLE Orders (OrderId uniqueidentifier PRIMARY KEY, CustomerId int, Amount float, OrderReference nvarchar(50));

INSERT INTO Customer VALUES (1, 'Acme', 'Utrecht', 1, '2026-01-05 09:00:00', NULL, NULL);
INSERT INTO Customer VALUES (2, 'Globex', 'Amsterdam', 1, '2026-02-10 10:30:00', NULL, NULL);
INSERT INTO Customer VALUES (3, 'Initech', 'Utrecht', 0, '2026-03-15 14:00:00', NULL, NULL);
INSERT INTO Customer VALUES (4, 'Umbrella', 'Rotterdam', 1, NULL, NULL, NULL);
INSERT INTO Orders VALUES ('f1000000-0000-0000-0000-000000000001', 1, 120.5, 'A-1');
INSERT INTO Orders VALUES ('f1000000-0000-0000-0000-000000000002', 1, 80, 'A-2');
INSERT INTO Orders VALUES ('f1000000-0000-0000-0000-000000000003', 2, 42, 'G-1');
CREATE TABLE Product (ProductId int PRIMARY KEY, Name nvarchar(100), Price float, Discontinued tinyint);
CREATE TABLE Supplier (SupplierId uniqueidentifier PRIMARY KEY, Name nvarchar(100));

INSERT INTO Product VALUES (1, 'Widget', 2.5, 0);
INSERT INTO Product VALUES (2, 'Gadget', 10, 1);
INSERT INTO Supplier VALUES ('a1000000-0000-0000-0000-000000000001', 'Acme Supplies');
