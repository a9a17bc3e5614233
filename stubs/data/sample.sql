-- Sample database "sample" for the IRDB stand-in: between them, its tables hold every type of
-- the stand-in's type mapping, with a few nulls.
CREATE TABLE customers (
    id INTEGER PRIMARY KEY,
    name VARCHAR(40),
    city VARCHAR(40),
    joined DATETIME,
    active BIT,
    credit DECIMAL(10,2),
    ref GUID
);
INSERT INTO customers VALUES (1, 'Ada Lovelace', 'London', '2021-03-04 09:30:00', 1, 1500.25, '0f8fad5b-d9cb-469f-a165-70867728950e');
INSERT INTO customers VALUES (2, 'Alan Turing', 'Manchester', '2022-11-20 14:00:00', 0, 0, '7c9e6679-7425-40de-944b-e07fc1f90ae7');
INSERT INTO customers VALUES (3, 'Grace Hopper', NULL, '2023-07-15 00:00:00', 1, 250.5, NULL);
INSERT INTO customers VALUES (4, 'Edsger Dijkstra', 'Rotterdam', NULL, NULL, NULL, 'a3bb189e-8bf9-3888-9912-ace4e6543002');

CREATE TABLE orders (
    id INT,
    customer_id INT,
    quantity SMALLINT,
    priority TINYINT,
    total MONEY,
    weight SINGLE,
    discount REAL,
    serial BIGINT,
    label BLOB,
    note TEXT
);
INSERT INTO orders VALUES (10, 1, 3, 1, 59.97, 1.5, 0.1, 9000000001, X'CAFE', 'first order');
INSERT INTO orders VALUES (11, 1, 1, 2, 19.99, 0.25, 0, 9000000002, X'BEEF', NULL);
INSERT INTO orders VALUES (12, 2, 10, 1, 120, 4.75, 0.05, 9000000003, NULL, 'bulk');
INSERT INTO orders VALUES (13, 3, 2, 3, 35.5, NULL, NULL, 9000000004, X'00FF', 'gift');
