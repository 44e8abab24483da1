SELECT PartNum, Description, UnitPrice FROM Part ORDER BY PartNum;
