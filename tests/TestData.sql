-- Test metadata: pipes on lines, a pipe's fluid from a lookup table, its material from code list
-- 17 (with an empty read-only mask), pipes branching off pipes, and plants (entity 1330) for
-- OnlyItemsFromThisLevel.
INSERT INTO ENTITIES VALUES (1, 'PIPE', '1', 2), (2, 'LINE', '5', 6), (3, 'FLUID', '8', 9), (1330, 'PLANT', '20', 21);
INSERT INTO ATTRIBUTES VALUES
    (1, 'PIPE_ID', 'I4', 0), (2, 'TAG', 'S20', 0), (3, 'MATERIAL', 'C17', 0), (4, 'FLUID_ID', 'L1', 0),
    (5, 'LINE_ID', 'I4', 0), (6, 'LINE_NO', 'S20', 0), (8, 'FLUID_ID', 'I4', 0), (9, 'FLUID_NAME', 'S40', 0),
    (10, 'PARENT_ID', 'I4', 0), (11, 'LENGTH', 'D', 0), (12, 'INSTALLED', 'T', 0), (13, 'CHECKED', 'H', 0),
    (14, 'NOTES', 'S200', 0), (20, 'PLANT_ID', 'I4', 0), (21, 'PLANT_NAME', 'S40', 0);
INSERT INTO UNIQUEATTS VALUES
    (1, 1, 1, 1, 'PIPE_ID'), (2, 1, 2, 1, 'TAG'), (3, 1, 3, 2, 'MATERIAL'), (4, 1, 4, 2, 'FLUID_ID'),
    (5, 1, 5, 1, 'LINE_ID'), (6, 2, 5, 1, 'LINE_ID'), (7, 2, 6, 1, 'LINE_NO'), (8, 3, 8, 1, 'FLUID_ID'),
    (9, 3, 9, 1, 'FLUID_NAME'), (10, 1, 10, 1, 'PARENT_ID'), (11, 1, 11, 2, 'LENGTH'), (12, 1, 12, 2, 'INSTALLED'),
    (13, 1, 13, 2, 'CHECKED'), (14, 1, 14, 1, 'NOTES'), (20, 1330, 20, 1, 'PLANT_ID'), (21, 1330, 21, 1, 'PLANT_NAME');
INSERT INTO ITEM VALUES (101, 'Pipe', 'Pipe', 1, 'Pipe'), (102, 'Line', 'Line', 2, 'Line'), (103, 'Plant', 'Plant', 1330, 'Plant');
INSERT INTO ITEMATTRIBUTIONS VALUES
    (1001, 101, 0, 2, 'Tag', '0', 'Tag'), (1002, 101, '', 3, 'Material', '0', 'Material'),
    (1003, 101, 0, 4, 'Fluid', '0', 'Fluid'), (1004, 101, 0, 7, 'Line No', '1', 'Line No'),
    (1005, 101, 0, 7, 'Main line no', '-1', 'Main line no'), (1006, 101, 0, 11, 'Length', '0', 'Length'),
    (1007, 101, 0, 12, 'Installed', '0', 'Installed'), (1008, 101, 0, 13, 'Checked', '0', 'Checked'),
    (1009, 101, 9, 14, 'Notes', '0', 'Notes'), (2001, 102, 0, 7, 'Line No', '0', 'Line No'),
    (3001, 103, 0, 21, 'Plant name', '0', 'Plant name');
INSERT INTO CORRELATTS VALUES (1, '5'), (2, '1'), (3, '10'), (4, '8'), (5, '4'), (6, '5,'), (7, '20');
-- Relationship 4 names its source attributes with a trailing comma; 5 has no correlated attributes.
INSERT INTO RELATIONSHIPS VALUES (1, '', 2, 1, 1, 1), (2, '', 1, 1, 2, 3), (3, '', 3, 1, 4, 5), (4, '', 2, 1330, 6, 7), (5, '', 1330, 1330, NULL, NULL);
INSERT INTO SOURCEDESTOBJECTRELS VALUES
    (1, 'LinePipe', 102, 101, 'Line - Pipe', '1', ''), (2, 'PipeBranch', 101, 101, 'Pipe - Branch', '2', ''),
    (3, 'PipeParent', 101, 101, 'Pipe - Parent', '2', 'INVERT(1)'), (4, 'PlantPipe', 103, 101, 'Plant - Pipe', '1', '');
INSERT INTO CODELISTS VALUES (55, 1, 'General'), (55, 2, 'Process'), (17, 1, 'Carbon steel'), (17, 2, 'Stainless steel');
INSERT INTO LOOKUPTABLES VALUES (1, 3, 'dbo', 'Name');
INSERT INTO FILTEREDRELATIONSHIP VALUES (1, 1, 102, 6, '''L-100''');
INSERT INTO TEMPLATE_QUERY_DEFINITION VALUES (5, 'System'), (20001, 'Pipes by line'), (20002, 'All lines');

CREATE TABLE LINE (LINE_ID INTEGER PRIMARY KEY, LINE_NO TEXT);
CREATE TABLE FLUID (FLUID_ID INTEGER PRIMARY KEY, FLUID_NAME TEXT);
CREATE TABLE PLANT (PLANT_ID INTEGER PRIMARY KEY, PLANT_NAME TEXT);
CREATE TABLE PIPE (PIPE_ID INTEGER PRIMARY KEY, TAG TEXT, MATERIAL INTEGER, FLUID_ID INTEGER, LINE_ID INTEGER,
    PARENT_ID INTEGER, LENGTH REAL, INSTALLED TEXT, CHECKED TEXT, NOTES TEXT);
INSERT INTO LINE VALUES (1, 'L-100'), (2, 'L-200');
INSERT INTO FLUID VALUES (1, 'Water'), (2, 'Steam');
INSERT INTO PLANT VALUES (7, 'North'), (8, 'South');
INSERT INTO PIPE VALUES (1, 'P-1', 1, 1, 1, 0, 2.5, '', '', ''), (2, 'P-2', 2, 2, 1, 1, 7.25, '', '', ''),
    (3, 'P-3', 1, 2, 2, 1, 4, '', '', ''), (4, 'P-4', NULL, NULL, 2, 3, NULL, '', '', '');
