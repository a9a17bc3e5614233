-- Stored procedure "orders_of_customer" of database "sample": the orders of customer @customer.
SELECT id, quantity, total FROM orders WHERE customer_id = @customer ORDER BY id;
