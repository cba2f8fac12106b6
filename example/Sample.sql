-- A small sample: pipes on lines. A pipe's material comes from code list 17, its fluid from the
-- FLUID lookup table, and its line number through relationship 1 (LINE to PIPE).
INSERT INTO ENTITIES VALUES (1, 'PIPE', '1', 2), (2, 'LINE', '5', 6), (3, 'FLUID', '8', 9);
INSERT INTO ATTRIBUTES VALUES
    (1, 'PIPE_ID', 'I4', 0), (2, 'TAG', 'S20', 0), (3, 'MATERIAL', 'C17', 0), (4, 'FLUID_ID', 'L1', 0),
    (5, 'LINE_ID', 'I4', 0), (6, 'LINE_NO', 'S20', 0), (8, 'FLUID_ID', 'I4', 0), (9, 'FLUID_NAME', 'S40', 0);
INSERT INTO UNIQUEATTS VALUES
    (1, 1, 1, 1, 'PIPE_ID'), (2, 1, 2, 1, 'TAG'), (3, 1, 3, 2, 'MATERIAL'), (4, 1, 4, 2, 'FLUID_ID'),
    (5, 1, 5, 1, 'LINE_ID'), (6, 2, 5, 1, 'LINE_ID'), (7, 2, 6, 1, 'LINE_NO'), (8, 3, 8, 1, 'FLUID_ID'),
    (9, 3, 9, 1, 'FLUID_NAME');
INSERT INTO ITEM VALUES (101, 'Pipe', 'Pipe', 1, 'Pipe'), (102, 'Line', 'Line', 2, 'Line');
INSERT INTO ITEMATTRIBUTIONS VALUES
    (1001, 101, 0, 2, 'Tag', '0', 'Tag'), (1002, 101, 0, 3, 'Material', '0', 'Material'),
    (1003, 101, 0, 4, 'Fluid', '0', 'Fluid'), (1004, 101, 0, 7, 'Line No', '1', 'Line No'),
    (1005, 102, 0, 7, 'Line No', '0', 'Line No');
INSERT INTO CORRELATTS VALUES (1, '5');
INSERT INTO RELATIONSHIPS VALUES (1, '', 2, 1, 1, 1);
INSERT INTO SOURCEDESTOBJECTRELS VALUES (1, 'LinePipe', 102, 101, 'Line - Pipe', '1', '');
INSERT INTO CODELISTS VALUES (55, 1, 'General'), (55, 2, 'Process'), (17, 1, 'Carbon steel'), (17, 2, 'Stainless steel');
INSERT INTO LOOKUPTABLES VALUES (1, 3, '', '');

CREATE TABLE LINE (LINE_ID INTEGER PRIMARY KEY, LINE_NO TEXT);
CREATE TABLE FLUID (FLUID_ID INTEGER PRIMARY KEY, FLUID_NAME TEXT);
CREATE TABLE PIPE (PIPE_ID INTEGER PRIMARY KEY, TAG TEXT, MATERIAL INTEGER, FLUID_ID INTEGER, LINE_ID INTEGER);
INSERT INTO LINE VALUES (1, 'L-100'), (2, 'L-200');
INSERT INTO FLUID VALUES (1, 'Water'), (2, 'Steam');
INSERT INTO PIPE VALUES (1, 'P-1', 1, 1, 1), (2, 'P-2', 2, 2, 1), (3, 'P-3', 1, 2, 2);
