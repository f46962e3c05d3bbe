-- Test data for tests/: two users of department 'Отдел кадров' (all sees everything, petrov only his own),
-- organisations 5 and 7, and for each kind of document one not executed, one executed and one under control.
INSERT INTO login9 VALUES ('u1', 'all', 'd1', 0);
INSERT INTO login9 VALUES ('u2', 'petrov', 'd1', 1);
INSERT INTO login9 VALUES ('d1', 'Отдел кадров', '0_', 1);
INSERT INTO rekv VALUES (5, 'Ромашка');
INSERT INTO rekv VALUES (7, 'Лютик');
INSERT INTO vx VALUES (1, 5, '2024-03-05', '2024-04-01', '', 1, '42', 'petrov', NULL, NULL, NULL, NULL);
INSERT INTO vx VALUES (2, 5, '2024-03-06', NULL, '2024-05-01', 0, '4.2', NULL, 'Отдел кадров', NULL, NULL, NULL);
INSERT INTO vx VALUES (3, 5, '2024-03-07', NULL, '', 0, 'abc', NULL, NULL, NULL, NULL, 'nobody');
INSERT INTO vx VALUES (4, 7, '2024-03-08', NULL, '', 0, '1', 'petrov', NULL, NULL, NULL, NULL);
INSERT INTO vx VALUES (5, 1, '2024-03-09', NULL, '', 0, '1', 'all', 'petrov', 'nobody', NULL, NULL);
INSERT INTO [is] VALUES (11, 5, '2024-04-05', '2024-04-20', '', 1, '7', NULL, NULL, 'petrov', NULL, NULL);
INSERT INTO [is] VALUES (12, 5, '2024-04-06', NULL, '2024-06-01', 0, '8', NULL, NULL, NULL, 'Отдел кадров', NULL);
INSERT INTO [is] VALUES (13, 5, '2024-04-07', NULL, '', 0, '9', NULL, NULL, NULL, NULL, NULL);
INSERT INTO vnu VALUES (21, 5, '2024-05-05', '2024-05-20', '', 0, '1', NULL, 'petrov', NULL, NULL, NULL);
INSERT INTO vnu VALUES (22, 5, '2024-05-06', NULL, '2024-07-01', 1, '2', NULL, NULL, NULL, NULL, 'Отдел кадров');
INSERT INTO vnu VALUES (23, 5, '2024-05-07', NULL, '', 0, '3', NULL, NULL, NULL, NULL, NULL);
INSERT INTO nast VALUES (0);
INSERT INTO fotvx VALUES (1, 'vx1.pdf', X'255044462D31');
INSERT INTO fotvx VALUES (2, 'vx2.pdf', NULL);
INSERT INTO fotis VALUES (11, 'is11.pdf', X'255044462D3131');
INSERT INTO fotvnu VALUES (21, 'vnu21.pdf', X'255044462D3231');
INSERT INTO phvx VALUES (X'46533031', 'vx1.pdf');
INSERT INTO phis VALUES (X'46533131', 'is11.pdf');
INSERT INTO phvn VALUES (X'46533231', 'vnu21.pdf');
