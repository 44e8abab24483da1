CREATE TABLE Part (PartNum nvarchar(50), Description nvarchar(100), UnitPrice float);
INSERT INTO Part VALUES ('BOLT-10', 'Hex bolt M10', 0.35);
INSERT INTO Part VALUES ('NUT-10', 'Hex nut M10', 0.12);
INSERT INTO Part VALUES ('WASHER-10', 'Flat washer M10', 0.05);

CREATE TABLE PartBin (PartNum nvarchar(50), Warehouse nvarchar(20), OnHandQty int);
INSERT INTO PartBin VALUES ('BOLT-10', 'MAIN', 1200);
INSERT INTO PartBin VALUES ('BOLT-10', 'EAST', 300);
INSERT INTO PartBin VALUES ('NUT-10', 'MAIN', 2500);
INSERT INTO PartBin VALUES ('WASHER-10', 'EAST', 800);
