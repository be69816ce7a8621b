CREATE TABLE `Property` (`Property` TEXT PRIMARY KEY, `Value` TEXT);
INSERT INTO `Property` VALUES ('SERVER_URL', 'https://cloud.example.org:8443/api');
INSERT INTO `Property` VALUES ('RegExReplaceParams', '<ReplaceConfig>
  <Replace>
    <Source>SERVER_URL</Source>
    <Result>
      <Regex>^(?&lt;scheme&gt;\w+)://(?&lt;host&gt;[^:/]+)(:(?&lt;port&gt;\d+))?.*$</Regex>
      <Property name="SERVER_HOST">${host}</Property>
      <Property name="SERVER_PORT">${port}</Property>
    </Result>
  </Replace>
</ReplaceConfig>');
