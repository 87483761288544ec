-- Stand-in reference-table script: fills the table.
INSERT INTO rt_example VALUES ('A1', 'First term'), ('B2', 'Second term') ON CONFLICT (code) DO UPDATE SET term = EXCLUDED.term;
