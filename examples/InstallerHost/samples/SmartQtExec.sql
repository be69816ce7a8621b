CREATE TABLE `SmartQtExecErrors` (`Action` TEXT, `Error` INTEGER, `Type` INTEGER, `Message` TEXT);
CREATE TABLE `CustomAction` (`Action` TEXT PRIMARY KEY, `Type` INTEGER, `Source` TEXT, `Target` TEXT);
INSERT INTO `SmartQtExecErrors` VALUES ('ConfigureDb', 3, 16777221, 'The database [DBNAME] is busy (exit code 3).');
INSERT INTO `SmartQtExecErrors` VALUES ('ConfigureDb', 4, 33554432, 'The database [DBNAME] is old: warning only.');
INSERT INTO `SmartQtExecErrors` VALUES ('DeferredTool', 7, 0, 'The deferred tool failed for [DBNAME].');
INSERT INTO `CustomAction` VALUES ('DeferredTool', 1025, 'CustomActions', 'SmartQtExec');
