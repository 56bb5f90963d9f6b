-- The example tenant's database: its start items and the view that fills the Projects list.
CREATE TABLE Items (ItemId INTEGER PRIMARY KEY, ItemName TEXT, MetaItemId INTEGER);
INSERT INTO Items VALUES (1, 'Amsterdam', 1), (2, 'Rotterdam', 1), (3, 'Utrecht', 1);

CREATE TABLE Projects (ProjectName TEXT, ProjectID INTEGER, StartDate TEXT, StartPointID INTEGER);
INSERT INTO Projects VALUES
    ('Kademuur', 101, '2025-01-15', 1),
    ('Brugdek', 102, '2025-02-01', 1),
    ('Fietspad', 103, NULL, 1),
    ('Sluisdeur', 201, '2025-03-10', 2),
    ('Havenkraan', 202, '2025-04-22', 2);

CREATE VIEW vwProjects AS SELECT ProjectName, ProjectID, StartDate, StartPointID FROM Projects;
