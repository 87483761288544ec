-- Stand-in reference-table script: makes the table.
CREATE TABLE IF NOT EXISTS rt_example (code varchar(10) PRIMARY KEY, term varchar(100));
