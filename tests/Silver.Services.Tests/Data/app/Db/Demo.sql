-- The business data of the Demo solution.
CREATE TABLE Person (PersonId nvarchar(20) PRIMARY KEY, FirstName nvarchar(100), LastName nvarchar(100), Email nvarchar(200),
  USERID uniqueidentifier);
CREATE TABLE Notification (NotificationId uniqueidentifier PRIMARY KEY, PersonId nvarchar(20), Message nvarchar(400),
  Details nvarchar(1000), Link nvarchar(400), SeenAt datetime);

INSERT INTO Person VALUES ('1', 'Ada', 'Admin', 'admin@demo.local', 'b1000000-0000-0000-0000-000000000001');
INSERT INTO Person VALUES ('2', 'Jan', 'Jansen', 'jan@demo.local', 'b1000000-0000-0000-0000-000000000002');
INSERT INTO Person VALUES ('3', 'Eva', 'Extern', 'eva@demo.local', 'b1000000-0000-0000-0000-000000000003');
INSERT INTO Person VALUES ('4', 'Piet', 'Nieuw', 'piet@demo.local', NULL);
