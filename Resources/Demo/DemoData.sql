-- The first start's demo records (AppDatabase.InstallDemoDatabase). The build runs the management tables of
-- AppDatabase.cs, the schema script LegacyV1/Database.sqlite and this file through sqlite3 into
-- Demo/SqliteDB.zip beside the program. Ids are written as text; the build stores them as the 16-byte
-- values the program binds. The activities' dates are moved to the current week on installation.

INSERT INTO transactioncurrency (transactioncurrencyid, currencyname, isocurrencycode, currencysymbol, currencyprecision, exchangerate)
VALUES ('cc000000-0000-0000-0000-000000000001', 'US Dollar', 'USD', '$', 2, 1);

INSERT INTO uom (uomid, name, quantity, isschedulebaseuom)
VALUES ('ee000000-0000-0000-0000-000000000001', 'Primary Unit', 1, 1);

INSERT INTO pricelevel (pricelevelid, name, transactioncurrencyid, transactioncurrencyidTarget, statecode, statuscode)
VALUES ('bb000000-0000-0000-0000-000000000001', 'Standard Price List', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 0, 1),
('bb000000-0000-0000-0000-000000000002', 'Partner Price List', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 0, 1);

-- Products: the list price (price) and the price of the price list (productpricelevel.amount) differ, so a
-- line shows which one it took.
INSERT INTO product (productid, name, productnumber, price, description, defaultuomid, defaultuomidTarget, pricelevelid, pricelevelidTarget, transactioncurrencyid, transactioncurrencyidTarget, statecode, statuscode) VALUES
('f0000000-0000-0000-0000-000000000001', 'Laptop Pro 14', 'LP-14', 1200, 'Business laptop, 14 inch', 'ee000000-0000-0000-0000-000000000001', 'uom', 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 0, 1),
('f0000000-0000-0000-0000-000000000002', 'Docking Station', 'DS-2', 250, 'USB-C docking station', 'ee000000-0000-0000-0000-000000000001', 'uom', 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 0, 1),
('f0000000-0000-0000-0000-000000000003', 'Wireless Mouse', 'WM-1', 25, NULL, 'ee000000-0000-0000-0000-000000000001', 'uom', 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 0, 1),
('f0000000-0000-0000-0000-000000000004', 'Support Plan (1 year)', 'SP-1Y', 300, 'Next business day support', 'ee000000-0000-0000-0000-000000000001', 'uom', 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 0, 1),
('f0000000-0000-0000-0000-000000000005', 'Installation Service', 'IS-1', 90, 'Not in the price list: it is added as a write-in line', 'ee000000-0000-0000-0000-000000000001', 'uom', NULL, NULL, 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 0, 1);

-- Price list entries: pricingmethodcode 1 = currency amount, quantitysellingcode 1 = no control. The partner price
-- list prices two products lower: choosing it on a document reprices those lines.
INSERT INTO productpricelevel (productpricelevelid, pricelevelid, pricelevelidTarget, productid, productidTarget, uomid, uomidTarget, pricingmethodcode, quantitysellingcode, amount, transactioncurrencyid, transactioncurrencyidTarget) VALUES
('f1000000-0000-0000-0000-000000000001', 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'f0000000-0000-0000-0000-000000000001', 'product', 'ee000000-0000-0000-0000-000000000001', 'uom', 1, 1, 1150, 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('f1000000-0000-0000-0000-000000000002', 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'f0000000-0000-0000-0000-000000000002', 'product', 'ee000000-0000-0000-0000-000000000001', 'uom', 1, 1, 240, 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('f1000000-0000-0000-0000-000000000003', 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'f0000000-0000-0000-0000-000000000003', 'product', 'ee000000-0000-0000-0000-000000000001', 'uom', 1, 1, 20, 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('f1000000-0000-0000-0000-000000000004', 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'f0000000-0000-0000-0000-000000000004', 'product', 'ee000000-0000-0000-0000-000000000001', 'uom', 1, 1, 300, 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('f1000000-0000-0000-0000-000000000011', 'bb000000-0000-0000-0000-000000000002', 'pricelevel', 'f0000000-0000-0000-0000-000000000001', 'product', 'ee000000-0000-0000-0000-000000000001', 'uom', 1, 1, 1050, 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('f1000000-0000-0000-0000-000000000012', 'bb000000-0000-0000-0000-000000000002', 'pricelevel', 'f0000000-0000-0000-0000-000000000002', 'product', 'ee000000-0000-0000-0000-000000000001', 'uom', 1, 1, 210, 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency');

INSERT INTO account (accountid, name, accountnumber, telephone1, emailaddress1, websiteurl, address1_line1, address1_city, address1_postalcode, address1_country, primarycontactid, primarycontactidTarget, statecode, statuscode) VALUES
('a0000000-0000-0000-0000-000000000001', 'Northwind Traders', 'NW-001', '+1 206 555 0100', 'info@northwind.example', 'www.northwind.example', '12 Harbor Street', 'Seattle', '98101', 'USA', 'c0000000-0000-0000-0000-000000000001', 'contact', 0, 1),
('a0000000-0000-0000-0000-000000000002', 'Contoso Ltd', 'CO-002', '+1 312 555 0142', 'office@contoso.example', 'www.contoso.example', '400 Lake Avenue', 'Chicago', '60601', 'USA', 'c0000000-0000-0000-0000-000000000003', 'contact', 0, 1),
('a0000000-0000-0000-0000-000000000003', 'Fabrikam Inc', 'FA-003', '+1 617 555 0177', 'hello@fabrikam.example', 'www.fabrikam.example', '8 Beacon Road', 'Boston', '02108', 'USA', NULL, NULL, 0, 1);

INSERT INTO contact (contactid, firstname, lastname, fullname, jobtitle, telephone1, mobilephone, emailaddress1, parentcustomerid, parentcustomeridTarget, address1_city, statecode, statuscode) VALUES
('c0000000-0000-0000-0000-000000000001', 'Nancy', 'Davis', 'Nancy Davis', 'Purchasing Manager', '+1 206 555 0101', '+1 206 555 0191', 'nancy.davis@northwind.example', 'a0000000-0000-0000-0000-000000000001', 'account', 'Seattle', 0, 1),
('c0000000-0000-0000-0000-000000000002', 'Andrew', 'Fuller', 'Andrew Fuller', 'IT Director', '+1 206 555 0102', NULL, 'andrew.fuller@northwind.example', 'a0000000-0000-0000-0000-000000000001', 'account', 'Seattle', 0, 1),
('c0000000-0000-0000-0000-000000000003', 'Maria', 'Lopez', 'Maria Lopez', 'Office Manager', '+1 312 555 0143', '+1 312 555 0193', 'maria.lopez@contoso.example', 'a0000000-0000-0000-0000-000000000002', 'account', 'Chicago', 0, 1),
('c0000000-0000-0000-0000-000000000004', 'James', 'Wilson', 'James Wilson', 'CFO', '+1 617 555 0178', NULL, 'james.wilson@fabrikam.example', 'a0000000-0000-0000-0000-000000000003', 'account', 'Boston', 0, 1);

INSERT INTO lead (leadid, subject, firstname, lastname, fullname, companyname, telephone1, emailaddress1, statecode, statuscode) VALUES
('50000000-0000-0000-0000-000000000001', 'Laptops for new branch', 'Laura', 'Callahan', 'Laura Callahan', 'Adventure Works', '+1 503 555 0120', 'laura@adventureworks.example', 0, 1),
('50000000-0000-0000-0000-000000000002', 'Support contract renewal', 'Robert', 'King', 'Robert King', 'Tailspin Toys', '+1 415 555 0133', 'robert@tailspin.example', 0, 1),
('50000000-0000-0000-0000-000000000003', 'Docking stations', 'Anne', 'Dodsworth', 'Anne Dodsworth', 'Litware Inc', '+1 212 555 0155', 'anne@litware.example', 0, 1);

-- Sales documents in the standard price list; each total is the sum of its lines' amounts.
INSERT INTO opportunity (opportunityid, name, customerid, customeridTarget, estimatedvalue, estimatedclosedate, closeprobability, pricelevelid, pricelevelidTarget, transactioncurrencyid, transactioncurrencyidTarget, totallineitemamount, totalamountlessfreight, isrevenuesystemcalculated, statecode, statuscode) VALUES
('10000000-0000-0000-0000-000000000001', 'Northwind laptop refresh', 'a0000000-0000-0000-0000-000000000001', 'account', 5080, '2026-03-31 00:00:00', 60, 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 5080, 5080, 1, 0, 1),
('10000000-0000-0000-0000-000000000002', 'Contoso support plans', 'a0000000-0000-0000-0000-000000000002', 'account', 1500, '2026-04-30 00:00:00', 40, 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 1500, 1500, 1, 0, 1);

INSERT INTO opportunityproduct (opportunityproductid, opportunityid, opportunityidTarget, productid, productidTarget, quantity, priceperunit, extendedamount, ispriceoverridden, isproductoverridden, uomid, uomidTarget, transactioncurrencyid, transactioncurrencyidTarget) VALUES
('11000000-0000-0000-0000-000000000001', '10000000-0000-0000-0000-000000000001', 'opportunity', 'f0000000-0000-0000-0000-000000000001', 'product', 4, 1150, 4600, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('11000000-0000-0000-0000-000000000002', '10000000-0000-0000-0000-000000000001', 'opportunity', 'f0000000-0000-0000-0000-000000000002', 'product', 2, 240, 480, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('11000000-0000-0000-0000-000000000003', '10000000-0000-0000-0000-000000000002', 'opportunity', 'f0000000-0000-0000-0000-000000000004', 'product', 5, 300, 1500, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency');

INSERT INTO quote (quoteid, name, quotenumber, customerid, customeridTarget, opportunityid, opportunityidTarget, totalamount, pricelevelid, pricelevelidTarget, transactioncurrencyid, transactioncurrencyidTarget, totallineitemamount, totalamountlessfreight, statecode, statuscode) VALUES
('20000000-0000-0000-0000-000000000001', 'Northwind laptops', 'QUO-1001', 'a0000000-0000-0000-0000-000000000001', 'account', '10000000-0000-0000-0000-000000000001', 'opportunity', 5080, 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 5080, 5080, 0, 1),
('20000000-0000-0000-0000-000000000002', 'Fabrikam accessories', 'QUO-1002', 'a0000000-0000-0000-0000-000000000003', 'account', NULL, NULL, 300, 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 300, 300, 0, 1);

INSERT INTO quotedetail (quotedetailid, quoteid, quoteidTarget, productid, productidTarget, quantity, priceperunit, extendedamount, ispriceoverridden, isproductoverridden, uomid, uomidTarget, transactioncurrencyid, transactioncurrencyidTarget) VALUES
('21000000-0000-0000-0000-000000000001', '20000000-0000-0000-0000-000000000001', 'quote', 'f0000000-0000-0000-0000-000000000001', 'product', 4, 1150, 4600, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('21000000-0000-0000-0000-000000000002', '20000000-0000-0000-0000-000000000001', 'quote', 'f0000000-0000-0000-0000-000000000002', 'product', 2, 240, 480, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('21000000-0000-0000-0000-000000000003', '20000000-0000-0000-0000-000000000002', 'quote', 'f0000000-0000-0000-0000-000000000003', 'product', 15, 20, 300, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency');

INSERT INTO salesorder (salesorderid, name, ordernumber, customerid, customeridTarget, quoteid, quoteidTarget, totalamount, pricelevelid, pricelevelidTarget, transactioncurrencyid, transactioncurrencyidTarget, totallineitemamount, totalamountlessfreight, statecode, statuscode) VALUES
('30000000-0000-0000-0000-000000000001', 'Northwind laptops', 'ORD-2001', 'a0000000-0000-0000-0000-000000000001', 'account', '20000000-0000-0000-0000-000000000001', 'quote', 5080, 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 5080, 5080, 0, 1),
('30000000-0000-0000-0000-000000000002', 'Contoso mice', 'ORD-2002', 'a0000000-0000-0000-0000-000000000002', 'account', NULL, NULL, 200, 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 200, 200, 0, 1);

INSERT INTO salesorderdetail (salesorderdetailid, salesorderid, salesorderidTarget, productid, productidTarget, quantity, priceperunit, extendedamount, ispriceoverridden, isproductoverridden, uomid, uomidTarget, transactioncurrencyid, transactioncurrencyidTarget) VALUES
('31000000-0000-0000-0000-000000000001', '30000000-0000-0000-0000-000000000001', 'salesorder', 'f0000000-0000-0000-0000-000000000001', 'product', 4, 1150, 4600, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('31000000-0000-0000-0000-000000000002', '30000000-0000-0000-0000-000000000001', 'salesorder', 'f0000000-0000-0000-0000-000000000002', 'product', 2, 240, 480, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('31000000-0000-0000-0000-000000000003', '30000000-0000-0000-0000-000000000002', 'salesorder', 'f0000000-0000-0000-0000-000000000003', 'product', 10, 20, 200, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency');

INSERT INTO invoice (invoiceid, name, invoicenumber, customerid, customeridTarget, salesorderid, salesorderidTarget, totalamount, pricelevelid, pricelevelidTarget, transactioncurrencyid, transactioncurrencyidTarget, totallineitemamount, totalamountlessfreight, statecode, statuscode) VALUES
('40000000-0000-0000-0000-000000000001', 'Northwind laptops', 'INV-3001', 'a0000000-0000-0000-0000-000000000001', 'account', '30000000-0000-0000-0000-000000000001', 'salesorder', 5080, 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 5080, 5080, 0, 1),
('40000000-0000-0000-0000-000000000002', 'Contoso mice', 'INV-3002', 'a0000000-0000-0000-0000-000000000002', 'account', '30000000-0000-0000-0000-000000000002', 'salesorder', 200, 'bb000000-0000-0000-0000-000000000001', 'pricelevel', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency', 200, 200, 0, 1);

INSERT INTO invoicedetail (invoicedetailid, invoiceid, invoiceidTarget, productid, productidTarget, quantity, priceperunit, extendedamount, ispriceoverridden, isproductoverridden, uomid, uomidTarget, transactioncurrencyid, transactioncurrencyidTarget) VALUES
('41000000-0000-0000-0000-000000000001', '40000000-0000-0000-0000-000000000001', 'invoice', 'f0000000-0000-0000-0000-000000000001', 'product', 4, 1150, 4600, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('41000000-0000-0000-0000-000000000002', '40000000-0000-0000-0000-000000000001', 'invoice', 'f0000000-0000-0000-0000-000000000002', 'product', 2, 240, 480, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency'),
('41000000-0000-0000-0000-000000000003', '40000000-0000-0000-0000-000000000002', 'invoice', 'f0000000-0000-0000-0000-000000000003', 'product', 10, 20, 200, 0, 0, 'ee000000-0000-0000-0000-000000000001', 'uom', 'cc000000-0000-0000-0000-000000000001', 'transactioncurrency');

INSERT INTO incident (incidentid, title, ticketnumber, customerid, customeridTarget, prioritycode, description, statecode, statuscode) VALUES
('60000000-0000-0000-0000-000000000001', 'Laptop does not start', 'CAS-4001', 'a0000000-0000-0000-0000-000000000001', 'account', 1, 'One of the new laptops shows a black screen.', 0, 1),
('60000000-0000-0000-0000-000000000002', 'Docking station firmware', 'CAS-4002', 'a0000000-0000-0000-0000-000000000002', 'account', 2, NULL, 0, 1),
('60000000-0000-0000-0000-000000000003', 'Invoice address change', 'CAS-4003', 'c0000000-0000-0000-0000-000000000004', 'contact', 3, NULL, 0, 1);

-- Activities: installation moves them so that the earliest appointment starts today.
INSERT INTO appointment (activityid, subject, regardingobjectid, regardingobjectidTarget, scheduledstart, scheduledend, location, ownerid, owneridTarget, statecode, statuscode) VALUES
('70000000-0000-0000-0000-000000000001', 'Laptop demo at Northwind', 'a0000000-0000-0000-0000-000000000001', 'account', '2026-01-05 09:00:00', '2026-01-05 10:00:00', 'Seattle', '2bd28f8a-57d3-4878-8d00-a79884a4000a', 'systemuser', 3, 5),
('70000000-0000-0000-0000-000000000002', 'Quote review with Contoso', 'a0000000-0000-0000-0000-000000000002', 'account', '2026-01-06 14:00:00', '2026-01-06 15:00:00', 'Chicago', '2bd28f8a-57d3-4878-8d00-a79884a4000a', 'systemuser', 3, 5);

INSERT INTO task (activityid, subject, regardingobjectid, regardingobjectidTarget, scheduledstart, scheduledend, ownerid, owneridTarget, statecode, statuscode) VALUES
('71000000-0000-0000-0000-000000000001', 'Send laptop specifications', 'c0000000-0000-0000-0000-000000000001', 'contact', '2026-01-05 11:00:00', '2026-01-05 11:30:00', '2bd28f8a-57d3-4878-8d00-a79884a4000a', 'systemuser', 0, 2),
('71000000-0000-0000-0000-000000000002', 'Prepare support plan offer', 'a0000000-0000-0000-0000-000000000002', 'account', '2026-01-07 10:00:00', '2026-01-07 11:00:00', '2bd28f8a-57d3-4878-8d00-a79884a4000a', 'systemuser', 0, 2);

INSERT INTO phonecall (activityid, subject, regardingobjectid, regardingobjectidTarget, scheduledstart, scheduledend, phonenumber, ownerid, owneridTarget, statecode, statuscode) VALUES
('72000000-0000-0000-0000-000000000001', 'Follow up on the quote', 'c0000000-0000-0000-0000-000000000003', 'contact', '2026-01-05 16:00:00', '2026-01-05 16:15:00', '+1 312 555 0143', '2bd28f8a-57d3-4878-8d00-a79884a4000a', 'systemuser', 0, 1),
('72000000-0000-0000-0000-000000000002', 'Call about the docking stations', '50000000-0000-0000-0000-000000000003', 'lead', '2026-01-08 09:30:00', '2026-01-08 09:45:00', '+1 212 555 0155', '2bd28f8a-57d3-4878-8d00-a79884a4000a', 'systemuser', 0, 1);

INSERT INTO annotation (annotationid, subject, notetext, objectid, objectidTarget, statecode, statuscode) VALUES
('80000000-0000-0000-0000-000000000001', 'Delivery', 'Deliver the laptops to the reception on the ground floor.', 'a0000000-0000-0000-0000-000000000001', 'account', 0, 1);
