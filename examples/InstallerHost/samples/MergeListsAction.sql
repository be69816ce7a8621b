CREATE TABLE `Property` (`Property` TEXT PRIMARY KEY, `Value` TEXT);
INSERT INTO `Property` VALUES ('MergeListsActionParams', '<MergeConfig>
  <Merge>
    <Source>
      <Base>a=1,b=2,c=3</Base>
      <User>a=1,b=20,d=4</User>
      <Desired>a=10,b=2,c=3,e=5</Desired>
    </Source>
    <Result property="MERGED" template="${id}=${value}" delimiter="," regex="(?&lt;id&gt;\w+)=(?&lt;value&gt;\w+)" item-id="id" />
  </Merge>
</MergeConfig>');
