-- Demo rows for the start: an organisation's data that the example's services work on.
INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER, FNAME, FUSEORGID) VALUES (1001, 'M-001', 'Bolt', 1);
